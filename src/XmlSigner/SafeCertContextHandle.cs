/*
 * Wraps a native certificate context pointer so that it is freed through
 * CertFreeCertificateContext when the handle is released. The base class treats zero and minus one
 * as invalid, and the runtime skips ReleaseHandle for invalid handles.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace XmlSigner
{
	[SuppressMessage("Microsoft.Interoperability", "CA1412:MarkSafeHandlesAsReliable", Justification="My mistake, no valid handle in my test.")]
	internal sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		[DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true)]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[SuppressUnmanagedCodeSecurity]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool CertFreeCertificateContext([In] IntPtr pCertContext);

		private SafeCertContextHandle()
			: base(ownsHandle: true)
		{
		}

		internal SafeCertContextHandle(System.IntPtr handle)
			: this()
		{
			SetHandle(handle);
		}

		protected override bool ReleaseHandle()
		{
			return CertFreeCertificateContext(handle);
		}

		internal static SafeCertContextHandle InvalidHandle
		{
			// Returns a fresh zero handle on each access; because it is invalid, it is never
			// passed to the native free.
			get { return new SafeCertContextHandle(IntPtr.Zero); }
		}
	}
}
