/*
 * Owns memory returned by LocalAlloc and frees it with LocalFree when disposed or finalized; zero
 * and minus one count as invalid and are not released.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace XmlSigner
{
    internal sealed class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parameterless constructor lets P/Invoke marshaling create the wrapper for a LocalAlloc
        /// result.
        /// </summary>
        private SafeLocalAllocHandle()
            : base(true)
        {
        }

        internal SafeLocalAllocHandle(IntPtr handle)
            : base(true)
        {
            base.SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            // LocalFree returns zero on success, so release reports success only then.
            return (SafeLocalAllocHandle.LocalFree(base.handle) == IntPtr.Zero);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true), ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), SuppressUnmanagedCodeSecurity]
        private static extern IntPtr LocalFree(IntPtr handle);

        internal static SafeLocalAllocHandle InvalidHandle
        {
            get
            {
                // Each access creates a new wrapper around zero.
                return new SafeLocalAllocHandle(IntPtr.Zero);
            }
        }
    }
}
