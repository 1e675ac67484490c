/*
 * Prepares the program's log, database and web settings, and reads the saved accounts.
 * SetupDatabase must run before DB.Config is used, because it sets the file that the connection
 * string names. AccountRepository receives that string and opens a new connection on each LoadAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Data.Sqlite;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.SharedContext;
using VALSAFENOnlineBackup.Common;
namespace VALSAFENOnlineBackup.Client.Library {
	public static class Bootstraper {
		// Null keeps the log folder of the settings, or the main log's name.
		public static void SetupLogger( String folder, String mainLogName ) {
			Context.I.LogManager.Folder = folder ?? Context.I.LogManager.Folder;
			Context.I.LogManager.MainLogName = mainLogName ?? Context.I.LogManager.MainLogName;
		}
		// The database file of the settings, below the program's folder when relative; the accounts table is made when missing.
		public static void SetupDatabase() {
			// Path.Combine returns DatabaseFile unchanged when it is an absolute path.
			DB.File = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ApplicationSettings.DatabaseFile );
			using( var connection = new SqliteConnection( DB.Config() ) ) {
				connection.Open();
				var command = connection.CreateCommand();
				// IF NOT EXISTS keeps the rows of a file that already has the table, so this call
				// can be repeated.
				command.CommandText = "CREATE TABLE IF NOT EXISTS Accounts ( Id INTEGER PRIMARY KEY, Login TEXT NOT NULL, Password TEXT NOT NULL DEFAULT '' )";
				command.ExecuteNonQuery();
			}
		}
		public static void SetupWeb() {
			// The OR adds TLS 1.2 to the protocols already enabled rather than replacing them.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
		}
	}
}
namespace VALSAFENOnlineBackup.Client.Library.Repositories {
	public sealed class Credentials {
		public String Login;
		public String Password;
	}
	public sealed class Account {
		public Credentials Credentials;
	}
	public sealed class AccountRepository {
		private readonly String config;
		public AccountRepository( String config ) {
			this.config = config;
		}
		public List<Account> LoadAll() {
			var accounts = new List<Account>();
			using( var connection = new SqliteConnection( config ) ) {
				connection.Open();
				var command = connection.CreateCommand();
				// Rows come back in Id order; an empty table gives an empty list.
				command.CommandText = "SELECT Login, Password FROM Accounts ORDER BY Id";
				using( var reader = command.ExecuteReader() ) {
					while( reader.Read() ) {
						accounts.Add( new Account { Credentials = new Credentials { Login = reader.GetString( 0 ), Password = reader.GetString( 1 ) } } );
					}
				}
			}
			return accounts;
		}
	}
}
