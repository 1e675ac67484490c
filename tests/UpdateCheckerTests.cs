/*
 * Gives UpdateChecker a feed file written to a temp path, and checks which installer it offers for
 * the build type Release.
 */
using System;
using System.IO;
using VALSAFENOnlineBackup.Common;
using Xunit;

public class UpdateCheckerTests {
	private static UpdateInstaller Check( String feed, Version current ) {
		// The setting points at a local file, which the checker reads as the feed.
		ApplicationSettings.UrlUpdateChannel = Path.GetTempFileName();
		File.WriteAllText( ApplicationSettings.UrlUpdateChannel, "<Feed>" + feed + "</Feed>" );
		return new UpdateChecker().CheckForUpdate( "Release", current );
	}
	private static String Entry( String id, String version ) {
		return "<ServerData><ServerID>" + id + "</ServerID><Version>" + version + "</Version><Url>http://localhost/" + id + ".exe</Url></ServerData>";
	}
	[ Fact ]
	public void NewerVersionOfTheBuildTypeGivesItsInstaller() {
		var update = Check( Entry( "Beta", "9.0" ) + Entry( "release", "1.2" ), new Version( 1, 1, 9, 9 ) );
		Assert.Equal( new Version( 1, 2 ), update.GetVersion() );
		Assert.Equal( "http://localhost/release.exe", update.GetDownloadUrl() );
	}
	[ Fact ]
	public void SameVersionBarRevisionOrNoEntryOfTheBuildTypeGivesNull() {
		Assert.Null( Check( Entry( "Release", "1.1.0.9" ), new Version( 1, 1, 0, 5 ) ) );
		Assert.Null( Check( Entry( "Beta", "9.0" ), new Version( 1, 0 ) ) );
	}
	[ Fact ]
	public void UnreadableFeedIsLoggedAndGivesNull() {
		// A file name that was never written.
		ApplicationSettings.UrlUpdateChannel = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".xml" );
		var log = ProgramTests.LogOf( () => Assert.Null( new UpdateChecker().CheckForUpdate( "Release", new Version( 1, 0 ) ) ) );
		Assert.Contains( "Cannot read the update feed at " + ApplicationSettings.UrlUpdateChannel, log );
	}
}
