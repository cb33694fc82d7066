using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Common
{
    public static class CommonUtils
    {
        private const string ConnectivityCheckUrl = "http://www.msftconnecttest.com/connecttest.txt";
        private const uint MaximumAllowed = 0x02000000;
        private const uint TokenDuplicate = 0x0002;
        private const uint CreateNewConsole = 0x00000010;
        private const uint NormalPriorityClass = 0x00000020;

        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo,
            out ProcessInformation lpProcessInformation);

        public static void AppendText(string path, string text, Encoding encoding)
        {
            File.AppendAllText(path, text, encoding);
        }

        public static void SetRegistryValue(string subKey, string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(name, kind == RegistryValueKind.String ? value.ToString() : value, kind);
            }
        }

        public static void KillProcesses(string processName)
        {
            foreach (var proc in Process.GetProcessesByName(processName))
            {
                proc.Kill();
                proc.WaitForExit(10000);
            }
        }

        public static bool IsNetworkConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Asks a web address through the given proxy, or through the system proxy when useProxy is
        /// false, and says whether it answered.
        /// </summary>
        public static bool IsInternetConnected(bool useProxy, string proxyHost, int proxyPort)
        {
            try
            {
                var request = WebRequest.Create(ConnectivityCheckUrl);
                request.Proxy = useProxy ? new WebProxy(proxyHost, proxyPort) : WebRequest.GetSystemWebProxy();
                request.Timeout = 10000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Windows のロック画面を出す（ログオン中のユーザーのデスクトップで LockWorkStation を呼ぶ）。
        /// </summary>
        public static void ShowWindowsLockScreen()
        {
            ProcessInformation pi;
            StartProcessAndBypassUac("rundll32.exe user32.dll,LockWorkStation", "winsta0\\default", out pi);
        }

        /// <summary>
        /// Starts a command line from the service as the console session's user (with the token of
        /// that session's winlogon), on the given desktop.
        /// </summary>
        public static bool StartProcessAndBypassUac(string commandLine, string desktop, out ProcessInformation procInfo)
        {
            procInfo = new ProcessInformation();
            var sessionId = WTSGetActiveConsoleSessionId();

            var winlogonPid = 0;
            foreach (var p in Process.GetProcessesByName("winlogon"))
            {
                if ((uint)p.SessionId == sessionId)
                    winlogonPid = p.Id;
            }

            var hProcess = OpenProcess(MaximumAllowed, false, winlogonPid);
            IntPtr hToken, hUserToken = IntPtr.Zero;
            if (!OpenProcessToken(hProcess, TokenDuplicate, out hToken))
            {
                CloseHandle(hProcess);
                return false;
            }

            // SecurityIdentification = 1, TokenPrimary = 1
            var result = DuplicateTokenEx(hToken, MaximumAllowed, IntPtr.Zero, 1, 1, out hUserToken);
            if (result)
            {
                var si = new StartupInfo { lpDesktop = desktop };
                si.cb = Marshal.SizeOf(si);
                result = CreateProcessAsUser(hUserToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    NormalPriorityClass | CreateNewConsole, IntPtr.Zero, null, ref si, out procInfo);
            }

            CloseHandle(hProcess);
            CloseHandle(hToken);
            if (hUserToken != IntPtr.Zero)
                CloseHandle(hUserToken);
            return result;
        }

        internal static void CloseHandles(ProcessInformation pi)
        {
            if (pi.hProcess != IntPtr.Zero)
                CloseHandle(pi.hProcess);
            if (pi.hThread != IntPtr.Zero)
                CloseHandle(pi.hThread);
        }

        public static void SystemRestart()
        {
            Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\shutdown.exe", "/r /t 0");
        }

        public static void SystemShutdown()
        {
            Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\shutdown.exe", "/s /t 0");
        }
    }
}
