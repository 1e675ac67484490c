/*
 * Runs as a single-instance background process that checks for a newer application version and
 * either installs it automatically or offers it through a tray balloon. Main sets up logging and
 * exception handlers, takes a named mutex, and waits ten minutes unless TestMode is set. It then
 * initializes the database, web layer and culture before calling CheckForNewVersion. That method
 * asks UpdateChecker for an update and picks a path based on stored accounts. ProgressNotify
 * downloads and runs the installer when no backup is running. OfferNotify shows a tray icon and
 * runs a message loop until exit.
 */
using Microsoft.Win32;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.SharedContext.Logging;
using VALSAFEN.SharedEverywhere;
using VALSAFENOnlineBackup.Client.Library;
using VALSAFENOnlineBackup.Client.Library.AppServices;
using VALSAFENOnlineBackup.Client.Library.Repositories;
using VALSAFENOnlineBackup.Common;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext;
namespace VALSAFEN.UpdateNotifier {
	internal static class Program {
		/// <summary>
		/// This Win32 flag for MoveFileEx, combined with a null destination, schedules the file for
		/// deletion at the next reboot.
		/// </summary>
		private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
		private static NotifyIcon _notifyIcon;
		private static AgentServiceClient client;
		/// <summary>
		/// The mutex is created already owned by the first process's thread. A later process
		/// opening the same name does not get ownership, so its zero-timeout WaitOne fails.
		/// </summary>
		private static readonly Mutex Mutex = new Mutex( true, "VALSAFEN.UpdateNotifier2" );
		internal static ILog log = Context.I.LogManager.GetFileLog( StringLookup.LookupString( 199993884 ) );
		private static readonly IContainer Components = new Container();
		private static readonly UpdateChecker UpdateChecker = new UpdateChecker();
		/// <summary>
		/// When TestMode is true, the ten-minute delay and the account lookup are skipped. Version
		/// 1.0 is then reported as current, so any published update is found.
		/// </summary>
		private static readonly Boolean TestMode = false;
		internal const String cannotGetUrlMessage = "Cannot read the update feed at {0}: {1}";
		internal const String downloadProgressLabel = "Download the update";
		internal const String checkSignatureLabel = "Check the update's signature";
		internal const String signLabel = "The update's signature is valid";
		internal const String sigInfoLabel = "Publisher: ";
		internal const String sigFromLabel = "Valid from: ";
		internal const String sigToLabel = "Valid to: ";
		internal const String sigIssuerLabel = "Issuer: ";
		internal const String sigSubLabel = "Subject: ";
		internal const String cannotAutoDownloadControllAgentMessage = "Cannot download and start the update from {0}: {1}";
		[ STAThread ]
		private static void Main() {
			using( AppWorkingOperation operation = new AppWorkingOperation( () => log ) ) {
				Design.Mode = false;
				AppDomain.CurrentDomain.UnhandledException += OnThreadUnhandledException;
				Application.ThreadException += OnApplicationThreadException;
				ResourceOverrider.OverrideResourceManagers();
				Bootstraper.SetupLogger( null, null );
				Operation.Formatter = new OperationMessageFormatter();
				// Once the logger is set up, this replaces the file log from the static
				// initializer with a log for this type.
				log = Context.I.LogManager.GetLog( MethodBase.GetCurrentMethod().DeclaringType );
				operation.Publish();
				using( var op = Context.I.Operation( name: "Initialize" ) ) {
					// In the first instance this thread already owns the mutex, so this re-entrant
					// wait succeeds at once. In any other instance it returns false immediately.
					var isFirstInstance = Mutex.WaitOne( TimeSpan.Zero, true );
					if( isFirstInstance ) {
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault( false );
						if( !TestMode ) {
							// Waits 600000 ms, ten minutes, before touching the database or the
							// network.
							op.Operation( "TestConnectionDelay", delegate { Thread.Sleep( 600000 ); } );
						}
						op.Operation( "Perform updating", delegate {
							Bootstraper.SetupDatabase();
							Bootstraper.SetupWeb();
							LocalizationManager.SetAppCultureToCurrentThread();
							CheckForNewVersion();
							// Released only after the whole check finishes. In the auto-upgrade
							// path that can include hour-long waits, and in the offer path it
							// lasts until the tray message loop exits.
							Mutex.ReleaseMutex();
						} );
					}
					else {
						op.Info( "Another copy of VALSAFEN UpdateNotifier is already running" );
					}
				}
			}
		}
		private static void CheckForNewVersion() {
			// Any exception from the check, the account lookup, the download or the installer
			// start is caught and logged here. Main then carries on to release the mutex.
			try {
				var update = UpdateChecker.CheckForUpdate( GetBuildType(), TestMode ? new Version( 1, 0 ) : ApplicationSettings.Version );
				if( update != null ) {
					log.Info( "new version exists: {0}", update.GetVersion() );
					// Automatic upgrade is used when any stored account reports it. Otherwise the
					// popup is offered unless the build hides it, in which case nothing happens.
					var isAutoUpgradeApp = GetIsAutoUpgradeApp();
					if( isAutoUpgradeApp ) {
						ProgressNotify( update );
					}
					else {
						if( !BuildSettings.HideUpdateNotifierPopup ) {
							OfferNotify( update );
						}
					}
				}
				else {
					log.Info( "There are no any newer versions" );
				}
			}
			catch( Exception ex ) {
				log.Error( ex, "Failed applying VersionLoader.GetNewVersionContextOrDefault" );
			}
		}
		private static void ProgressNotify( UpdateInstaller update ) {
			log.Info( "Perform notification w/ Progress" );
			if( client == null ) client = AgentServiceClient.Instance;
			if( client.IsDisconnected ) client.Init();
			var doSimpleUpgrade = false;
			// No download starts while a backup runs. The check is repeated after the download
			// because a backup may have started in the meantime.
			if( !client.RunningBackups.Any() ) {
				var temp = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() + ".exe" );
				// The download is synchronous: this thread blocks until the file is written, or an
				// exception propagates to CheckForNewVersion's catch.
				using( var wc = new WebClient() ) { wc.DownloadFile( update.GetDownloadUrl(), temp ); }
				if( File.Exists( temp ) ) {
					var startInfo = new ProcessStartInfo( temp, "auto-upgrade -run" );
					if( !client.RunningBackups.Any() ) {
						// Schedules the installer for deletion at the next reboot, since the
						// process started below still needs the file now.
						MoveFileEx( temp, null, MOVEFILE_DELAY_UNTIL_REBOOT );
						// The installer is started with the arguments auto-upgrade -run. This
						// thread waits for it to exit before logging the exit code.
						var process = Process.Start( startInfo );
						if( process == null ) {
							log.Warn( "Something wrong with start process" );
						}
						else {
							process.WaitForExit();
							log.Info( "Finished with exit code {0}", process.ExitCode );
						}
					}
					else {
						log.Info( "Backup was started while downloading" );
						doSimpleUpgrade = true;
						DeleteNonActualDownloadedInstaller( temp );
					}
				}
				else {
					log.Warn( "Downloaded Installer is not exists" );
				}
			}
			else {
				log.Info( "Backup was started while downloading" );
				doSimpleUpgrade = true;
			}
			// When a backup blocked the upgrade, this waits one hour (3600000 ms) and reruns the
			// whole check. The recursion repeats until a run is not blocked by a backup, finds no
			// update, or throws. A missing download file does not retry.
			if( doSimpleUpgrade ) {
				Thread.Sleep( 3600000 );
				CheckForNewVersion();
			}
		}
		/// <summary>
		/// A failed delete is only logged, and the file may stay in the temp folder.
		/// </summary>
		private static void DeleteNonActualDownloadedInstaller( String path ) {
			try {
				File.Delete( path );
				log.Info( "Successfully deleted non actual downloaded installer {0}", path );
			}
			catch {
				log.Warn( "Failed to delete non actual downloaded installer {0}", path );
			}
		}
		[ DllImport( "kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode ) ]
		static extern bool MoveFileEx( string existingFileName, string newFileName, int flags );
		static bool GetIsAutoUpgradeApp() {
			var isAutoAppUpgrade = false;
			if( !TestMode ) {
				// Each stored account is authenticated in turn, and the first one reporting
				// auto-upgrade ends the loop. An account whose authentication throws is logged and
				// skipped. With no accounts, or only failures, the result is false.
				var accounts = new AccountRepository( DB.Config() ).LoadAll();
				var svc = new AuthService();
				foreach( var account in accounts ) {
					try {
						isAutoAppUpgrade = svc.Auth( account.Credentials ).IsAutoUpgradeApp;
						if( isAutoAppUpgrade ) break;
					}
					catch( Exception ex ) {
						log.Error( ex, "Service could not autheticate connected user account. Probably, network problems occurred." );
					}
				}
			}
			return isAutoAppUpgrade;
		}
		private static void OfferNotify( UpdateInstaller update ) {
			log.Info( "OfferNotify" );
			var appName = ApplicationSettings.ApplicationCaptionEmbedded;
			var upgradeAppText = String.Format( UiText.UpdateAvailableMessageFormat(), update.GetVersion(), ApplicationSettings.ApplicationCaptionEmbedded, ApplicationSettings.Version );
			var showNotify = (BuildSettings.TrayUIEnabled && !Global.IsSilentMode);  // don't show banner in case disabled tray ui, or silent-mode enabled
			if( showNotify ) {
				_notifyIcon = new NotifyIcon( Components ) {
					BalloonTipIcon = ToolTipIcon.Info,
					BalloonTipTitle = appName,
					BalloonTipText = upgradeAppText,
					Icon = ImageResource.ApplicationIcon,
					Visible = true,
					Text = UiText.NotifyIconText()
				};
				// Clicking the balloon starts the asynchronous install. It runs later inside the
				// message loop started below, outside CheckForNewVersion's try block.
				_notifyIcon.BalloonTipClicked += async delegate {
					await update.InstallAsync();
				};
				_notifyIcon.MouseClick += delegate( Object sender, MouseEventArgs e ) {
					// Any click other than a right click shows the balloon again for 10 seconds. A
					// right click is left to the context menu.
					if( e.Button != MouseButtons.Right ) {
						_notifyIcon.ShowBalloonTip( 10000 );
					}
				};
				_notifyIcon.ShowBalloonTip( 10000 );
				_notifyIcon.ContextMenu = new ContextMenu( new[] {
					new MenuItem( UiText.ExitMenuItemText(), delegate { Application.Exit(); } )
				} );
				// Blocks in a message loop until the Exit menu item or an exception handler calls
				// Application.Exit. When no banner is shown, the method returns at once.
				Application.Run();
			}
		}
		private static String GetBuildType() {
			var buildType = ApplicationSettings.BuildTypeString;
			// A 64-bit process reads the Wow6432Node path, which is the location that 32-bit
			// programs see as the plain path.
			var regKeyAddr = PlatformCheck.Is64BitProcess
				? @"SOFTWARE\Wow6432Node\Smart Online Backup\Update Notifier"
				: @"SOFTWARE\Smart Online Backup\Update Notifier";
			try {
				var key = Registry.LocalMachine.OpenSubKey( regKeyAddr );
				if( key != null ) {
					// If the key exists but has no BuildType value, GetValue returns null and
					// ToString throws. The catch then falls back to the built-in build type.
					buildType = key.GetValue( "BuildType" ).ToString();
				}
			}
			catch( Exception ex ) {
				log.Warn( ex, StringLookup.LookupString( 199993415 ), regKeyAddr );
				buildType = ApplicationSettings.BuildTypeString;
			}
			return buildType;
		}
		/// <summary>
		/// Both handlers log the exception as fatal and call Application.Exit in finally, so the
		/// exit still happens if logging throws.
		/// </summary>
		private static void OnThreadUnhandledException( Object sender, UnhandledExceptionEventArgs e ) {
			try {
				Exception ex = (Exception)e.ExceptionObject;
				log.Fatal( ex, "Exited due to an unhandled exception" );
			}
			finally {
				Application.Exit();
			}
		}
		private static void OnApplicationThreadException( Object sender, ThreadExceptionEventArgs e ) {
			try {
				log.Fatal( e.Exception, "Exited due to an unhandled exception" );
			}
			finally {
				Application.Exit();
			}
		}
	}
}
