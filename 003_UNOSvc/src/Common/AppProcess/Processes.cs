using System;
using System.Runtime.InteropServices;

namespace Common.AppProcess
{
    public static class Processes
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref CommonUtils.StartupInfo lpStartupInfo,
            out CommonUtils.ProcessInformation lpProcessInformation);

        /// <summary>
        /// 指定したデスクトップ上でプログラムを起動する。
        /// </summary>
        public static bool ProcessCreate(string desktop, string exePath, string arguments)
        {
            var si = new CommonUtils.StartupInfo { lpDesktop = desktop };
            si.cb = Marshal.SizeOf(si);
            CommonUtils.ProcessInformation pi;
            var result = CreateProcess(exePath, "\"" + exePath + "\"" + arguments, IntPtr.Zero, IntPtr.Zero,
                false, 0, IntPtr.Zero, null, ref si, out pi);
            CommonUtils.CloseHandles(pi);
            return result;
        }
    }
}
