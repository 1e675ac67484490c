/*
 * Runs parts of Program through reflection and checks what they log. LogOf points both the main
 * log and Program.log at a fresh file before the action, then returns that file's text. Call
 * reaches Program's non-public static methods. The tests share static state, such as Context.I,
 * the settings classes and environment variables, so the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext;
using VALSAFEN.SharedEverywhere;
using VALSAFEN.UpdateNotifier;
using VALSAFENOnlineBackup.Client.Library;
using VALSAFENOnlineBackup.Client.Library.Repositories;
using VALSAFENOnlineBackup.Common;
using Xunit;

[ assembly: CollectionBehavior( DisableTestParallelization = true ) ]
public class ProgramTests {
	// Runs the action with the program's logs sent to a fresh file, and returns what was written there.
	internal static String LogOf( Action action ) {
		var name = Guid.NewGuid() + ".log";
		Context.I.LogManager.MainLogName = name;
		Program.log = Context.I.LogManager.GetFileLog( name );
		action();
		// If the action wrote nothing, the file does not exist and reading it throws.
		return File.ReadAllText( Path.Combine( Context.I.LogManager.Folder, name ) );
	}
	internal static Object Call( String method, params Object[] args ) {
		return typeof( Program ).GetMethod( method, BindingFlags.NonPublic | BindingFlags.Static ).Invoke( null, args );
	}
	[ Fact ]
	public void StartWhileAnotherCopyHoldsTheMutexLogsItAndStops() {
		var mutex = (Mutex)typeof( Program ).GetField( "Mutex", BindingFlags.NonPublic | BindingFlags.Static ).GetValue( null );
		// While this thread holds the program's mutex, Main on another thread sees another copy
		// running. An abandoned mutex is still acquired, so that exception is ignored.
		try { mutex.WaitOne( 0 ); } catch( AbandonedMutexException ) { }
		var log = LogOf( () => {
			var main = new Thread( () => Call( "Main" ) );
			main.Start();
			Assert.True( main.Join( 10000 ) );
		} );
		Assert.Contains( "[UpdateNotifier] started", log );
		Assert.Contains( "[Initialize] Another copy of VALSAFEN UpdateNotifier is already running", log );
		Assert.DoesNotContain( "TestConnectionDelay", log );
	}
	[ Fact ]
	public void ErrorInsideAnOperationIsLoggedWithItsName() {
		// The inner operation is created by calling the extension on the outer Operation object.
		// Its log source is therefore the type name Operation, and the line reads ERROR Operation:
		// [Inner] broken step.
		var log = LogOf( () => Assert.Throws<InvalidOperationException>( () =>
			this.Operation( "Outer" ).Operation( "Inner", () => { throw new InvalidOperationException( "broken step" ); } ) ) );
		Assert.Contains( "ERROR Operation: [Inner] broken step", log );
		// The extension's using disposes the inner operation even when the action throws, and that
		// disposal logs finished.
		Assert.Contains( "[Inner] finished", log );
	}
	[ Fact ]
	public void OfferShowsTheBalloonAndExitEndsTheLoop() {
		String text = null;
		var update = new UpdateInstaller( new Version( 7, 1, 2 ), "http://localhost/setup.exe" );
		var thread = new Thread( () => {
			// This timer ticks only while the thread pumps messages, that is, inside OfferNotify's
			// loop. It reads the balloon text and clicks the first menu item to end the loop.
			var timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += delegate {
				timer.Stop();
				var icon = (NotifyIcon)typeof( Program ).GetField( "_notifyIcon", BindingFlags.NonPublic | BindingFlags.Static ).GetValue( null );
				text = icon.BalloonTipText;
				icon.ContextMenu.MenuItems[ 0 ].PerformClick();
			};
			timer.Start();
			Call( "OfferNotify", update );
		} );
		// The tray icon and its message loop need a single-threaded apartment.
		thread.SetApartmentState( ApartmentState.STA );
		thread.Start();
		Assert.True( thread.Join( 30000 ) );
		Assert.Equal( String.Format( UiText.UpdateAvailableMessageFormat(), "7.1.2", ApplicationSettings.ApplicationCaptionEmbedded, ApplicationSettings.Version ), text );
		// Without the tray there is no Exit item: the offer must not start a loop that nothing ends.
		BuildSettings.TrayUIEnabled = false;
		try {
			// As a background thread it does not keep the process alive if OfferNotify never
			// returns.
			var quiet = new Thread( () => Call( "OfferNotify", update ) ) { IsBackground = true };
			quiet.Start();
			Assert.True( quiet.Join( 10000 ) );
		}
		finally {
			BuildSettings.TrayUIEnabled = true;
		}
	}
	[ Fact ]
	public void RegistryBuildTypeWinsOverTheSetting() {
		// In a 64-bit process the key is written under Wow6432Node, the path that the 32-bit
		// registry view uses.
		var path = PlatformCheck.Is64BitProcess ? @"SOFTWARE\Wow6432Node\Smart Online Backup\Update Notifier" : @"SOFTWARE\Smart Online Backup\Update Notifier";
		using( var key = Registry.LocalMachine.CreateSubKey( path ) ) {
			key.SetValue( "BuildType", "Beta" );
		}
		try {
			Assert.Equal( "Beta", Call( "GetBuildType" ) );
		}
		finally {
			Registry.LocalMachine.DeleteSubKeyTree( path );
		}
		// Once the key is deleted, the value from the settings is returned.
		Assert.Equal( ApplicationSettings.BuildTypeString, Call( "GetBuildType" ) );
	}
	[ Fact ]
	public void AccountsFromTheDatabaseDecideAutoUpgrade() {
		ApplicationSettings.DatabaseFile = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".db" );
		Bootstraper.SetupDatabase();
		using( var connection = new SqliteConnection( DB.Config() ) ) {
			connection.Open();
			var command = connection.CreateCommand();
			command.CommandText = "INSERT INTO Accounts ( Login, Password ) VALUES ( $first, '' ), ( $second, $password )";
			command.Parameters.AddWithValue( "$first", "first" );
			command.Parameters.AddWithValue( "$second", "second" );
			command.Parameters.AddWithValue( "$password", "secret" );
			command.ExecuteNonQuery();
		}
		var accounts = new AccountRepository( DB.Config() ).LoadAll();
		Assert.Equal( new[] { "first:", "second:secret" }, accounts.ConvertAll( a => a.Credentials.Login + ":" + a.Credentials.Password ) );
		try {
			Environment.SetEnvironmentVariable( "AUTH_STUB_AUTO_UPGRADE_LOGINS", "second" );
			// AuthService refuses the first account for its empty password, which the program
			// logs. The second account is then checked and, being listed, gives true.
			var log = LogOf( () => Assert.True( (Boolean)Call( "GetIsAutoUpgradeApp" ) ) );
			Assert.Contains( "Service could not autheticate", log );
			Environment.SetEnvironmentVariable( "AUTH_STUB_AUTO_UPGRADE_LOGINS", null );
			// With the variable cleared no login is listed, so the result is false.
			Assert.False( (Boolean)Call( "GetIsAutoUpgradeApp" ) );
		}
		finally {
			Environment.SetEnvironmentVariable( "AUTH_STUB_AUTO_UPGRADE_LOGINS", null );
		}
	}
}
