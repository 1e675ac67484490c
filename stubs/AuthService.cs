// Stand-in for the online sign-in service. It refuses a missing login or password; the logins listed in
// AUTH_STUB_AUTO_UPGRADE_LOGINS (comma-separated) have IsAutoUpgradeApp, all others not.
using System;
using System.Linq;
using VALSAFENOnlineBackup.Client.Library.Repositories;
namespace VALSAFENOnlineBackup.Client.Library.AppServices {
	public sealed class AuthService {
		public AuthResult Auth( Credentials credentials ) {
			if( String.IsNullOrEmpty( credentials.Login ) || String.IsNullOrEmpty( credentials.Password ) ) {
				throw new UnauthorizedAccessException( "Sign-in refused for '" + credentials.Login + "'" );
			}
			var logins = ( Environment.GetEnvironmentVariable( "AUTH_STUB_AUTO_UPGRADE_LOGINS" ) ?? "" ).Split( ',' );
			return new AuthResult { IsAutoUpgradeApp = logins.Contains( credentials.Login ) };
		}
	}
	public sealed class AuthResult {
		public Boolean IsAutoUpgradeApp;
	}
}
