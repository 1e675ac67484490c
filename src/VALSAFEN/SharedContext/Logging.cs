/*
 * Writes the program's log lines to text files. LogManager chooses each FileLog's file and source
 * name, and creates the log folder on every request. Context.I holds the one LogManager that every
 * part of the program reads, so a change to its Folder or MainLogName applies only to logs
 * requested after the change. Each FileLog formats its entry and appends it under a lock.
 */
using System;
using System.IO;
using VALSAFEN.SharedContext.Logging;
using VALSAFENOnlineBackup.Common;
namespace VALSAFEN.SharedContext.Logging {
	public interface ILog {
		void Info( String format, params Object[] args );
		void Warn( String format, params Object[] args );
		void Error( String format, params Object[] args );
		void Warn( Exception ex, String format, params Object[] args );
		void Error( Exception ex, String format, params Object[] args );
		void Fatal( Exception ex, String format, params Object[] args );
	}
	// Appends a line an entry (time, level, source, text, then the exception) to its file.
	public sealed class FileLog : ILog {
		/// <summary>
		/// This lock is static, so every FileLog in the process writes in turn, even when the files
		/// differ.
		/// </summary>
		private static readonly Object Sync = new Object();
		private readonly String path;
		private readonly String source;
		public FileLog( String path, String source ) {
			this.path = path;
			this.source = source;
		}
		public void Info( String format, params Object[] args ) { Write( "INFO", null, format, args ); }
		public void Warn( String format, params Object[] args ) { Write( "WARN", null, format, args ); }
		public void Error( String format, params Object[] args ) { Write( "ERROR", null, format, args ); }
		public void Warn( Exception ex, String format, params Object[] args ) { Write( "WARN", ex, format, args ); }
		public void Error( Exception ex, String format, params Object[] args ) { Write( "ERROR", ex, format, args ); }
		public void Fatal( Exception ex, String format, params Object[] args ) { Write( "FATAL", ex, format, args ); }
		private void Write( String level, Exception ex, String format, Object[] args ) {
			// With no arguments the format is written as it is, so braces in a message such as an
			// exception's text are not read as placeholders.
			var text = args.Length == 0 ? format : String.Format( format, args );
			// For example, level ERROR, source Operation and text [Inner] broken step give a line
			// ending in ERROR Operation: [Inner] broken step. With no exception, the last two
			// fields are empty.
			var line = String.Format( "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}{5}", DateTime.Now, level, source, text, ex == null ? "" : Environment.NewLine, ex );
			lock( Sync ) {
				File.AppendAllText( path, line + Environment.NewLine );
			}
		}
	}
	public sealed class LogManager {
		// Bootstraper.SetupLogger may change both; a relative folder is below the program's own.
		public String Folder = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ApplicationSettings.LogFolder );
		public String MainLogName = "UpdateNotifier.log";
		public ILog GetFileLog( String name ) {
			Directory.CreateDirectory( Folder );
			return new FileLog( Path.Combine( Folder, name ), name );
		}
		/// <summary>
		/// Every type writes to the same main log file; only the source name on its lines differs.
		/// </summary>
		public ILog GetLog( Type type ) {
			Directory.CreateDirectory( Folder );
			return new FileLog( Path.Combine( Folder, MainLogName ), type.Name );
		}
	}
}
namespace VALSAFEN.SharedContext {
	public sealed class Context {
		public static readonly Context I = new Context();
		public readonly LogManager LogManager = new LogManager();
	}
}
