/*
 * Finds the name of the process that started this one. It asks ntdll for the current process's
 * basic information, then looks up the parent id that the query reports.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalneTro.Installer
{
    public static class LaunchContext
    {
        /// <summary>
        /// Any failure, including a parent that has already exited, yields null rather than an
        /// exception.
        /// </summary>
        private static string? TryGetParentProcessName()
        {
            try
            {
                var parentId = GetParentProcessId();
                if (parentId <= 0)
                    return null;

                using var parent = Process.GetProcessById(parentId);
                return parent.ProcessName;
            }
            catch
            {
                return null;
            }
        }


        private static int GetParentProcessId()
        {
            using var current = Process.GetCurrentProcess();

            // The unmanaged buffer is sized to the struct and freed in finally, whichever path the
            // query takes.
            var size = Marshal.SizeOf<PROCESS_BASIC_INFORMATION>();
            var buffer = Marshal.AllocHGlobal(size);

            try
            {
                // Information class 0 is ProcessBasicInformation. A nonzero NTSTATUS is treated as
                // failure and gives -1.
                var status = NtQueryInformationProcess(
                    current.Handle,
                    0,
                    buffer,
                    size,
                    out _);

                if (status != 0)
                    return -1;

                var info = Marshal.PtrToStructure<PROCESS_BASIC_INFORMATION>(buffer);
                return info.InheritedFromUniqueProcessId.ToInt32();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Six pointer-sized fields in sequence mirror the native layout, so
        /// InheritedFromUniqueProcessId lands at the parent-id offset in both 32- and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public nint Reserved1;
            public nint PebBaseAddress;
            public nint Reserved2_0;
            public nint Reserved2_1;
            public nint UniqueProcessId;
            public nint InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            nint processHandle,
            int processInformationClass,
            nint processInformation,
            int processInformationLength,
            out int returnLength);
    }
}
