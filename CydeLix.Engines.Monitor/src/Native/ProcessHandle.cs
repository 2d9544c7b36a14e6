/*
 * Wraps a handle from OpenProcess so that Dispose closes it. A failed open gives an instance with
 * a zero Handle and the Win32 error code instead of throwing, so callers check IsValid.
 */
using System;
using System.Runtime.InteropServices;

namespace CydeLix.Engines.Monitor.Native
{
    /// <summary>Thin owning wrapper around an OpenProcess handle.</summary>
    internal sealed class ProcessHandle : IDisposable
    {
        public IntPtr Handle { get; private set; }

        /// <summary>Win32 error from the open attempt (0 on success).</summary>
        public int LastError { get; }

        public bool IsValid => Handle != IntPtr.Zero;

        private ProcessHandle(IntPtr h, int err)
        {
            Handle = h;
            LastError = err;
        }

        public static ProcessHandle Open(int pid, uint access)
        {
            IntPtr h = NativeMethods.OpenProcess(access, false, (uint)pid);
            // The error code is read right after the failed call, before other calls can overwrite
            // it.
            return new ProcessHandle(h, h == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(Handle);
                // Zeroing the handle makes a repeated Dispose do nothing.
                Handle = IntPtr.Zero;
            }
        }
    }
}
