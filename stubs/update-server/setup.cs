// Stand-in for the product's installer, built into setup.exe beside the feed: it installs nothing,
// prints its arguments and exits with 0.
using System;
internal static class Setup {
	private static Int32 Main( String[] args ) {
		Console.WriteLine( "setup.exe " + String.Join( " ", args ) );
		return 0;
	}
}
