/*
 * Builds an RSACryptoServiceProvider tied to the key container of a certificate's private key. The
 * certificate's native context is duplicated, its key-provider property is read through crypt32
 * into a LocalAlloc buffer, and the container name, key number and machine-store flag are copied
 * into CspParameters. Provider name and type then come from the caller, usually the name chosen by
 * GetEnhancedCSPName.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace XmlSigner
{
	public static class RSAHelper
	{
		private const string _providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";

		private const string _providerNameXP = "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)";

		public enum ProviderType
		{
			PROV_RSA_AES = 24
		}

		/// <summary>
		/// Throws with the last Win32 error when the certificate has no readable key-provider
		/// property; the two enhanced provider names get type 24 and any other name gets type 1.
		/// </summary>
		public static RSACryptoServiceProvider GetRSACryptoServiceProviderWithContext(X509Certificate2 xCert, string provName)
		{
			var parameters = new CspParameters();
			if (!GetPrivateKeyInfo(GetCertContext(xCert), ref parameters))
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
			// Replaces the provider name read from the certificate, so only container name, key
			// number and flags keep their stored values.
			parameters.ProviderName = provName;
			if (provName == _providerName || provName == _providerNameXP)
			{
				parameters.ProviderType = (int)ProviderType.PROV_RSA_AES;
			}
			else
			{
				parameters.ProviderType = 1;
			}
			// Demands Open and Sign rights on exactly this container before the provider is
			// created.
			var keyContainerPermission = new KeyContainerPermission(KeyContainerPermissionFlags.NoFlags);
			var entry = new KeyContainerPermissionAccessEntry(parameters, KeyContainerPermissionFlags.Open | KeyContainerPermissionFlags.Sign);
			keyContainerPermission.AccessEntries.Add(entry);
			keyContainerPermission.Demand();
			return new RSACryptoServiceProvider(parameters);
		}

		public static string GetEnhancedCSPName()
		{
			string result = _providerName;
			// For example, OS version 5.1 on runtime major version 2 yields the prototype name;
			// 6.1, or 5.1 on runtime 4, keeps the standard name.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 1 && Environment.Version.Major == 2)
			{
				result = _providerNameXP;
			}
			return result;
		}

		private static SafeCertContextHandle CertDuplicateCertificateContext2([In] IntPtr pCertContext)
		{
			// A zero pointer gives an invalid handle without calling into crypt32.
			if (pCertContext == IntPtr.Zero)
			{
				return SafeCertContextHandle.InvalidHandle;
			}
			return CertDuplicateCertificateContext(pCertContext);
		}

		private static SafeCertContextHandle GetCertContext(X509Certificate2 certificate)
		{
			SafeCertContextHandle result = CertDuplicateCertificateContext2(certificate.Handle);
			// Keeps the certificate, and so the pointer in its Handle, alive until duplication has
			// finished.
			GC.KeepAlive(certificate);
			return result;
		}

		/// <summary>
		/// Returns false only when a query fails with error -2146885628; any other failure throws.
		/// </summary>
		private static bool GetPrivateKeyInfo(SafeCertContextHandle safeCertContext, ref CspParameters parameters)
		{
			var safeLocalAllocHandle = SafeLocalAllocHandle.InvalidHandle;
			var size = 0u;
			// First call passes an empty buffer and size zero so crypt32 reports the needed byte
			// count in size.
			if (!CertGetCertificateContextProperty(safeCertContext, 2u, safeLocalAllocHandle, ref size))
			{
				if (Marshal.GetLastWin32Error() != -2146885628)
				{
					throw new CryptographicException(Marshal.GetLastWin32Error());
				}
				return false;
			}
			safeLocalAllocHandle = LocalAlloc2(0u, new IntPtr(size));
			// Second call fills the buffer allocated with that count.
			if (!CertGetCertificateContextProperty(safeCertContext, 2u, safeLocalAllocHandle, ref size))
			{
				if (Marshal.GetLastWin32Error() != -2146885628)
				{
					throw new CryptographicException(Marshal.GetLastWin32Error());
				}
				return false;
			}
			var keyProvInfo = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(safeLocalAllocHandle.DangerousGetHandle(), typeof(CRYPT_KEY_PROV_INFO));
			parameters.ProviderName = keyProvInfo.pwszProvName;
			parameters.KeyContainerName = keyProvInfo.pwszContainerName;
			parameters.ProviderType = (int)keyProvInfo.dwProvType;
			parameters.KeyNumber = (int)keyProvInfo.dwKeySpec;
			// Only bit 0x20 matters here: dwFlags 0x21 gives UseMachineKeyStore, 0x01 gives
			// NoFlags.
			parameters.Flags = (((keyProvInfo.dwFlags & 0x20) != 32) ? CspProviderFlags.NoFlags : CspProviderFlags.UseMachineKeyStore);
			safeLocalAllocHandle.Dispose();
			return true;
		}

		private static SafeLocalAllocHandle LocalAlloc2(uint uFlags, IntPtr sizetdwBytes)
		{
			var safeLocalAllocHandle = LocalAlloc(uFlags, sizetdwBytes);
			// Throws OutOfMemoryException on a null or invalid handle, so callers always receive a
			// usable buffer.
			if (safeLocalAllocHandle == null || safeLocalAllocHandle.IsInvalid)
			{
				throw new OutOfMemoryException();
			}
			return safeLocalAllocHandle;
		}

		[DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern SafeCertContextHandle CertDuplicateCertificateContext([In] IntPtr pCertContext);

		[DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool CertGetCertificateContextProperty([In] SafeCertContextHandle pCertContext, [In] uint dwPropId, [In][Out] SafeLocalAllocHandle pvData, [In][Out] ref uint pcbData);

		[DllImport("kernel32.dll", EntryPoint = "LocalAlloc", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern SafeLocalAllocHandle LocalAlloc([In] uint uFlags, [In] IntPtr sizetdwBytes);

		/// <summary>
		/// Field order and Unicode strings must match the native structure for PtrToStructure to
		/// read it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct CRYPT_KEY_PROV_INFO
		{
			internal string pwszContainerName;

			internal string pwszProvName;

			internal uint dwProvType;

			internal uint dwFlags;

			internal uint cProvParam;

			internal IntPtr rgProvParam;

			internal uint dwKeySpec;
		}
	}
}
