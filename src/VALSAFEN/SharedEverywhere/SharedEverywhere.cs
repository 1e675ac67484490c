/*
 * Helpers for comparing versions, joining exception messages and reading platform facts.
 */
using System;
using System.Collections.Generic;
namespace VALSAFEN.SharedEverywhere.Exstensions {
	public static class Extensions {
		// Major, minor and build; a version written with two parts has build 0.
		public static Int32 CompareWithoutRevisionNumber( this Version version, Version other ) {
			return new Version( version.Major, version.Minor, Math.Max( version.Build, 0 ) ).CompareTo( new Version( other.Major, other.Minor, Math.Max( other.Build, 0 ) ) );
		}
		/// <summary>
		/// The outermost message comes first; a null exception gives an empty string.
		/// </summary>
		public static String GetAllMessages( this Exception ex ) {
			var messages = new List<String>();
			for( ; ex != null; ex = ex.InnerException ) {
				messages.Add( ex.Message );
			}
			return String.Join( " ---> ", messages );
		}
	}
}
namespace VALSAFEN.SharedEverywhere {
	public static class Design {
		public static Boolean Mode;
	}
	public static class PlatformCheck {
		public static Boolean Is64BitProcess { get { return Environment.Is64BitProcess; } }
	}
}
