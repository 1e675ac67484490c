/*
 * Tests the installer download and the signature check against real sources. A local HTTP listener
 * serves the downloads, and openssl and osslsigncode produce a signed copy of the program under a
 * new root certificate. Each test undoes in finally what would outlive it: the listener, or the
 * trusted root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using VALSAFEN.SharedEverywhere.SignatureChecking;
using VALSAFEN.UpdateNotifier;
using Xunit;

public class InstallTests {
	[ Fact ]
	public async Task DownloadGivesTheServedFileAndThrowsOnErrorAndCancel() {
		// Binding to port 0 lets the system pick a free port; the HttpListener takes that port
		// once the TcpListener releases it.
		var socket = new TcpListener( IPAddress.Loopback, 0 );
		socket.Start();
		var site = "http://127.0.0.1:" + ( (IPEndPoint)socket.LocalEndpoint ).Port + "/";
		socket.Stop();
		var listener = new HttpListener();
		listener.Prefixes.Add( site );
		listener.Start();
		try {
			var model = new DownloadViewModel( delegate { } );
			// The download starts before the request is accepted, so the listener has a request to
			// hand over.
			var download = model.DownloadAsync( new Uri( site + "setup.exe" ), CancellationToken.None );
			var context = await listener.GetContextAsync();
			context.Response.OutputStream.Write( new Byte[] { 1, 2, 3 }, 0, 3 );
			context.Response.Close();
			var path = await download;
			Assert.Equal( "setup.exe", Path.GetFileName( path ) );
			Assert.Equal( new Byte[] { 1, 2, 3 }, File.ReadAllBytes( path ) );

			download = model.DownloadAsync( new Uri( site + "missing.exe" ), CancellationToken.None );
			context = await listener.GetContextAsync();
			context.Response.StatusCode = 404;
			context.Response.Close();
			// A 404 response must make the download throw a WebException.
			await Assert.ThrowsAnyAsync<WebException>( () => download );

			var cancel = new CancellationTokenSource();
			download = model.DownloadAsync( new Uri( site + "slow.exe" ), cancel.Token );
			context = await listener.GetContextAsync();
			// Cancelling after the request arrives but before any reply checks that the token
			// stops a transfer in progress.
			cancel.Cancel();
			await Assert.ThrowsAnyAsync<Exception>( () => download );
			// Aborting the response drops the connection that was left open.
			context.Response.Abort();
		}
		finally {
			listener.Close();
		}
	}
	private static void Run( String folder, String file, String arguments ) {
		using( var process = Process.Start( new ProcessStartInfo( file, arguments ) { UseShellExecute = false, WorkingDirectory = folder } ) ) {
			process.WaitForExit();
			Assert.Equal( 0, process.ExitCode );
		}
	}
	[ Fact ]
	public void SignatureCheckGivesTheSignerOfATrustedUnchangedFileOnly() {
		var folder = Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() ) ).FullName;
		var unsigned = typeof( Program ).Assembly.Location;
		// Two-day certificates keep the signer inside its validity period while the test runs.
		Run( folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 2 -subj /CN=Throwaway-Root -addext basicConstraints=critical,CA:TRUE -addext keyUsage=keyCertSign" );
		Run( folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout signer.key -out signer.pem -days 2 -subj /CN=Throwaway-Publisher -CA root.pem -CAkey root.key" );
		Run( folder, "osslsigncode", "sign -certs signer.pem -key signer.key -h sha256 -in \"" + unsigned + "\" -out signed.exe" );
		var signed = Path.Combine( folder, "signed.exe" );
		// Before its root is trusted the chain cannot be built, so the check must throw.
		Assert.ThrowsAny<Exception>( () => SignatureChecker.Check( signed, true, true ) );
		var root = new X509Certificate2( Path.Combine( folder, "root.pem" ) );
		var store = new X509Store( StoreName.Root, StoreLocation.CurrentUser );
		store.Open( OpenFlags.ReadWrite );
		store.Add( root );
		try {
			var info = SignatureChecker.Check( signed, true, true );
			Assert.Equal( "Throwaway-Publisher", info.PublisherInformation );
			Assert.Equal( "CN=Throwaway-Root", info.Issuer );
			Assert.Equal( "CN=Throwaway-Publisher", info.Subject );
			// The assembly as it was before signing must also fail the check.
			Assert.ThrowsAny<Exception>( () => SignatureChecker.Check( unsigned, true, true ) );
			var changed = File.ReadAllBytes( signed );
			// Flipping one bit a third of the way into the file must make the check fail.
			changed[ changed.Length / 3 ] ^= 1;
			File.WriteAllBytes( signed, changed );
			Assert.ThrowsAny<Exception>( () => SignatureChecker.Check( signed, true, true ) );
		}
		finally {
			// Removing the root in finally stops the throwaway certificate from staying trusted.
			store.Remove( root );
			store.Close();
		}
	}
}
