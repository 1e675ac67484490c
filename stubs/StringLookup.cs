// Stand-in for the program's table of hidden strings: LookupString gives the id itself as text.
using System;
internal static class StringLookup {
	internal static String LookupString( Int32 id ) {
		return id.ToString();
	}
}
