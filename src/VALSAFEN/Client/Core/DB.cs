using System;
using Microsoft.Data.Sqlite;
namespace VALSAFEN.Client.Core.DB {
	public static class DB {
		// The database file that Bootstraper.SetupDatabase set up.
		internal static String File;
		public static String Config() {
			return new SqliteConnectionStringBuilder { DataSource = File }.ToString();
		}
	}
}
