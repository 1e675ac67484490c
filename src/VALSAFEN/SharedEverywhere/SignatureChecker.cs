using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
namespace VALSAFEN.SharedEverywhere.SignatureChecking {
	public sealed class SignatureInformation {
		public String PublisherInformation;
		public DateTime ValidFrom;
		public DateTime ValidTo;
		public String Issuer;
		public String Subject;
	}
	// Checks a PE file's Authenticode signature: the signer signed the digest, and the digest is the file's.
	public static class SignatureChecker {
		public static SignatureInformation Check( String fileName, Boolean verifyChain, Boolean verifyValidityPeriod ) {
			var file = File.ReadAllBytes( fileName );
			var optionalHeader = BitConverter.ToInt32( file, 0x3C ) + 24;
			var checksum = optionalHeader + 64;
			// The security entry is the fifth of the data directories, which start after 96 bytes in PE32, 112 in PE32+.
			var securityEntry = optionalHeader + ( BitConverter.ToUInt16( file, optionalHeader ) == 0x20B ? 112 : 96 ) + 4 * 8;
			var table = BitConverter.ToInt32( file, securityEntry );
			if( table == 0 ) {
				throw new CryptographicException( fileName + " is not signed" );
			}
			// The table starts with an 8-byte WIN_CERTIFICATE header (its length counts the header).
			var signature = new Byte[ BitConverter.ToInt32( file, table ) - 8 ];
			Buffer.BlockCopy( file, table + 8, signature, 0, signature.Length );
			var cms = new SignedCms();
			cms.Decode( signature );
			cms.CheckSignature( true );
			var signer = cms.SignerInfos[ 0 ];
			// The file's digest leaves out the checksum, the security entry and the table; the signed content ends with it.
			using( var hash = HashAlgorithm.Create( signer.DigestAlgorithm.FriendlyName ) ) {
				hash.TransformBlock( file, 0, checksum, null, 0 );
				hash.TransformBlock( file, checksum + 4, securityEntry - checksum - 4, null, 0 );
				hash.TransformFinalBlock( file, securityEntry + 8, table - securityEntry - 8 );
				var content = cms.ContentInfo.Content;
				if( !content.Skip( content.Length - hash.Hash.Length ).SequenceEqual( hash.Hash ) ) {
					throw new CryptographicException( fileName + " was changed after it was signed" );
				}
			}
			var certificate = signer.Certificate;
			if( verifyChain ) {
				var chain = new X509Chain();
				chain.ChainPolicy.ExtraStore.AddRange( cms.Certificates );
				// The chain must reach a trusted root; revocation lists are not fetched.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				if( !chain.Build( certificate ) ) {
					throw new CryptographicException( "The signer's certificate is not trusted: " + String.Join( ", ", chain.ChainStatus.Select( s => s.StatusInformation ) ) );
				}
			}
			if( verifyValidityPeriod && ( DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter ) ) {
				throw new CryptographicException( "The signer's certificate is outside its validity period" );
			}
			return new SignatureInformation {
				PublisherInformation = certificate.GetNameInfo( X509NameType.SimpleName, false ),
				ValidFrom = certificate.NotBefore,
				ValidTo = certificate.NotAfter,
				Issuer = certificate.Issuer,
				Subject = certificate.Subject
			};
		}
	}
}
