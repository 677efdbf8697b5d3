/*
 * Declares advapi32 CryptoAPI functions and structures for acquiring a provider context, reading
 * provider parameters and releasing the context; each handle acquired must be released.
 */
using System;
using System.Runtime.InteropServices;

namespace XmlSigner
{
	/// <summary>
	/// Объявления CryptoAPI (advapi32.dll) для перечисления алгоритмов криптопровайдера
	/// </summary>
	internal static class CryptoAPI
	{
		/// <summary>
		/// Sequential ANSI layout matches the algorithm record that CryptGetProvParam writes, with
		/// szName marshalled as a fixed inline 20-character buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct PROV_ENUMALGS
		{
			public int aiAlgid;
			public int dwBitLen;
			public int dwNameLen;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string szName;
		}

		/// <summary>
		/// SHA hash identifiers as CryptoAPI defines them, in the same form as aiAlgid.
		/// </summary>
		public enum ALG_ID
		{
			CALG_SHA1 = 0x8004,
			CALG_SHA_256 = 0x800c,
			CALG_SHA_384 = 0x800d,
			CALG_SHA_512 = 0x800e
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error give the reason after a false return.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
	}
}
