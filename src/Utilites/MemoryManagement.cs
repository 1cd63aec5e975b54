/*
 * Releases memory after cryptographic work by forcing a full garbage collection and waiting for
 * pending finalizers, then, on Windows NT, asking the system to trim the process working set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Valdeto.Mig.Utilites
{
    /// <summary>
    /// Освобождение памяти после криптографических операций.
    /// </summary>
    public static class MemoryManagement
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);

        /// <summary>
        /// Собрать мусор и, на Windows, сократить рабочий набор процесса.
        /// </summary>
        public static void FlushMemory()
        {
            GC.Collect();
            // Waits so that finalizers releasing native resources finish before the working set is
            // trimmed.
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    // Passing -1 as both minimum and maximum tells Windows to page out as much of
                    // the working set as it can; the using block disposes the process object
                    // afterwards.
                    SetProcessWorkingSetSize(process.Handle, (IntPtr)(-1), (IntPtr)(-1));
                }
            }
        }
    }
}
