/*
 * Holds the program's settings and the small shared services built on them. Each setting is read
 * from appSettings once, when its class is first used. A missing key gives null, and Flag turns
 * only a case-insensitive "true" into true. The fields are not readonly, so code may assign them
 * at run time, as the tests do with UrlUpdateChannel and DatabaseFile. ResourceOverrider uses the
 * same settings to replace default texts in Resources.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Threading;
using DorbeVex.Common;
using VALSAFEN.SharedContext;
namespace VALSAFENOnlineBackup.Common {
	// The settings, read from App.config's appSettings.
	public static class ApplicationSettings {
		public static readonly Version Version = typeof( ApplicationSettings ).Assembly.GetName().Version;
		public static String BuildTypeString = ConfigurationManager.AppSettings[ "BuildType" ];
		public static String ApplicationCaptionEmbedded = ConfigurationManager.AppSettings[ "ApplicationCaption" ];
		public static String UrlUpdateChannel = ConfigurationManager.AppSettings[ "UrlUpdateChannel" ];
		public static String AppCulture = ConfigurationManager.AppSettings[ "AppCulture" ];
		public static String DatabaseFile = ConfigurationManager.AppSettings[ "DatabaseFile" ];
		public static String LogFolder = ConfigurationManager.AppSettings[ "LogFolder" ];
		internal static Boolean Flag( String key ) {
			return "true".Equals( ConfigurationManager.AppSettings[ key ], StringComparison.OrdinalIgnoreCase );
		}
	}
	public static class BuildSettings {
		public static Boolean HideUpdateNotifierPopup = ApplicationSettings.Flag( "HideUpdateNotifierPopup" );
		public static Boolean TrayUIEnabled = ApplicationSettings.Flag( "TrayUIEnabled" );
	}
	public static class Global {
		public static Boolean IsSilentMode = ApplicationSettings.Flag( "SilentMode" );
	}
	public static class UiText {
		// {0} the new version, {1} the caption, {2} the current version.
		public static String UpdateAvailableMessageFormat() { return "Version {0} of {1} is available; you have {2}. Click here to install it."; }
		// A tray icon's text holds 63 characters at most.
		public static String NotifyIconText() {
			var text = ApplicationSettings.ApplicationCaptionEmbedded + " update";
			// Example: a 60-character caption plus " update" makes 67 characters, which is cut to
			// the first 63.
			return text.Length > 63 ? text.Substring( 0, 63 ) : text;
		}
		public static String ExitMenuItemText() { return "Exit"; }
	}
	public static class ImageResource {
		public static readonly Icon ApplicationIcon = new Icon( typeof( ImageResource ).Assembly.GetManifestResourceStream( "ApplicationIcon.ico" ) );
	}
	public static class SysLog {
		public static void Error( Exception ex, String format, params Object[] args ) {
			// Writes to the main log with SysLog as the source name.
			Context.I.LogManager.GetLog( typeof( SysLog ) ).Error( ex, format, args );
		}
	}
	public static class LocalizationManager {
		public static void SetAppCultureToCurrentThread() {
			// With no culture setting the thread keeps its culture; otherwise both the formatting
			// and UI cultures are set, for the calling thread only.
			if( !String.IsNullOrEmpty( ApplicationSettings.AppCulture ) ) {
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo( ApplicationSettings.AppCulture );
			}
		}
	}
	public static class ResourceOverrider {
		// A setting named as a Resources text replaces that text.
		public static void OverrideResourceManagers() {
			// Only the public fields of Resources are visited. A key missing from the settings
			// leaves its default, while a key set to an empty value replaces the text with empty
			// text.
			foreach( var field in typeof( Resources ).GetFields() ) {
				var text = ConfigurationManager.AppSettings[ field.Name ];
				if( text != null ) {
					field.SetValue( null, text );
				}
			}
		}
	}
}
namespace DorbeVex.Common {
	public static class Resources {
		public static String UpdateNotifier_ErrorWindow_Message = "The update could not be downloaded. Retry?";
		public static String UpdateNotifier_ErrorWindow_Caption = "Update Notifier";
	}
}
