/*
 * Checks whether a file's embedded signature contains a given certificate, using CRYPT32 through
 * P/Invoke. validateCert requires the certificate subject to contain a fixed name before calling
 * validateWithSignTool. That method opens the signature's certificate store and compares each
 * certificate in it with the given one. A 20-byte native-layout struct also carries a nested class
 * that pairs callback data with a callback.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ModuleSupport
{
	[StructLayout(LayoutKind.Sequential, Size = 20), NativeCppClass]
	internal struct NativeLayout
	{
		public class CallbackEntry
		{
			public NemesisCore.CallbackData CallbackPayload;
			public NemesisCore.IRequestCallback Callback;
		}
	}
}

namespace NemesisCore
{
	public partial class SignatureVerifier
	{
		[DllImport("CRYPT32.DLL", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CryptQueryObject")]
		private static extern bool CryptQueryObject(int dwObjectType, [MarshalAs(UnmanagedType.LPWStr)] string pvObject, int dwExpectedContentTypeFlags, int dwExpectedFormatTypeFlags, int dwFlags, IntPtr pdwMsgAndCertEncodingType, IntPtr pdwContentType, IntPtr pdwFormatType, out IntPtr phCertStore, IntPtr phMsg, IntPtr ppvContext);

		[DllImport("CRYPT32.DLL", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertEnumCertificatesInStore")]
		private static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

		[DllImport("crypt32.dll")]
		private static extern bool CertFreeCertificateContext(IntPtr pCertContext);

		[DllImport("CRYPT32.DLL", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "CertCloseStore")]
		private static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

		/// <summary>
		/// A case-insensitive test on the subject; it is the same test validateCert makes inline.
		/// </summary>
		private bool isTorlalorCert(X509Certificate2 cert)
		{
			return cert.Subject.ToLowerInvariant().Contains("torlalor");
		}

		/// <summary>
		/// True only when the file's embedded signature holds this certificate. Where CRYPT32 can't
		/// be loaded the signature can't be read, and the file counts as unsigned.
		/// </summary>
		private bool validateWithSignTool(X509Certificate2 cert, string dllPath)
		{
			// These are the wincrypt values that ask for a file object, embedded PKCS #7 signed
			// content, and binary format.
			const int CERT_QUERY_OBJECT_FILE = 1;
			const int CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED = 1 << 10;
			const int CERT_QUERY_FORMAT_FLAG_BINARY = 1 << 1;
			IntPtr certStore;
			try
			{
				// A failed query means no embedded signature was read, so the file is not counted
				// as signed by the certificate.
				if (!CryptQueryObject(CERT_QUERY_OBJECT_FILE, dllPath, CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED, CERT_QUERY_FORMAT_FLAG_BINARY, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out certStore, IntPtr.Zero, IntPtr.Zero))
				{
					return false;
				}
			}
			catch (DllNotFoundException)
			{
				return false;
			}

			bool signedBy = false;
			IntPtr certContext = IntPtr.Zero;
			// Each call is passed the previous context. The loop ends on a match or when the
			// enumeration returns zero at the end of the store.
			while (!signedBy && IntPtr.Zero != (certContext = CertEnumCertificatesInStore(certStore, certContext)))
			{
				// X509Certificate.Equals compares issuer name and serial number.
				signedBy = new X509Certificate2(certContext).Equals(cert);
			}
			// The enumeration frees each context it moves past; one it stopped on is freed here.
			if (IntPtr.Zero != certContext)
			{
				CertFreeCertificateContext(certContext);
			}
			CertCloseStore(certStore, 0);
			return signedBy;
		}

		public bool validateCert(X509Certificate2 cert, string dllPath)
		{
			// Both the subject test and the signature match must pass; anything else returns
			// false.
			if (cert.Subject.ToLowerInvariant().Contains("torlalor"))
			{
				if (validateWithSignTool(cert, dllPath))
				{
					return true;
				}
			}

			return false;
		}
	}
}
