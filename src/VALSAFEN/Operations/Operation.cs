using System;
using VALSAFEN.SharedContext;
using VALSAFEN.SharedContext.Logging;
namespace VALSAFEN.Operations {
	// A named piece of work: logs when it starts and ends, and its messages and errors under its name.
	public class Operation : IDisposable {
		public static OperationMessageFormatter Formatter = new OperationMessageFormatter();
		private readonly String name;
		private readonly Func<ILog> log;
		public Operation( String name, Func<ILog> log ) {
			this.name = name;
			this.log = log;
		}
		public void Publish() { Info( "started" ); }
		public void Info( String message ) { log().Info( Formatter.Format( name, message ) ); }
		public void Error( Exception ex ) { log().Error( ex, Formatter.Format( name, ex.Message ) ); }
		public void Error( Exception ex, String format, params Object[] args ) { log().Error( ex, Formatter.Format( name, format ), args ); }
		public void Dispose() { Info( "finished" ); }
	}
	// The operation that spans the program's run; its log is read when it writes, after the logger is set up.
	public sealed class AppWorkingOperation : Operation {
		public AppWorkingOperation( Func<ILog> log ) : base( "UpdateNotifier", log ) { }
	}
	public class OperationMessageFormatter {
		public virtual String Format( String operation, String message ) { return "[" + operation + "] " + message; }
	}
	public static class OperationExtensions {
		public static Operation Operation( this Object owner, String name = null ) {
			var operation = new Operation( name ?? owner.GetType().Name, () => Context.I.LogManager.GetLog( owner.GetType() ) );
			operation.Publish();
			return operation;
		}
		// Runs the action as an operation of its own; what it throws is logged under that name and thrown on.
		public static void Operation( this Operation parent, String name, Action action ) {
			using( var operation = parent.Operation( name ) ) {
				try {
					action();
				}
				catch( Exception ex ) {
					operation.Error( ex );
					throw;
				}
			}
		}
	}
}
