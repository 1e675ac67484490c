using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
namespace VALSAFEN.UpdateNotifier {
	// The progress window's data: the download it shows, and the cancel that the window hands on.
	public sealed class DownloadViewModel {
		private readonly Action cancel;
		public DownloadViewModel( Action cancel ) {
			this.cancel = cancel;
		}
		// Downloads into a temp file of the URL's file name and returns its path; a cancelled token stops it.
		public async Task<String> DownloadAsync( Uri url, CancellationToken token ) {
			token.ThrowIfCancellationRequested();
			var path = Path.Combine( Path.GetTempPath(), Path.GetFileName( url.LocalPath ) );
			using( var client = new WebClient() )
			using( token.Register( client.CancelAsync ) ) {
				await client.DownloadFileTaskAsync( url, path );
			}
			return path;
		}
	}
}
