/*
 * Starts a lock-screen program and exits once a registry value reports that the lock screen has
 * finished. Main allows only one launcher instance and requires exactly three arguments, which it
 * forwards. It then subscribes a WMI watcher to one registry value and launches the lock screen,
 * either on the interactive default desktop (32-bit Windows 7) or on a separate virtual desktop.
 * When the watched value reads 0, the event handler terminates the lock-screen processes, returns
 * from the virtual desktop if one was used, and ends the process.
 */
#region

using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Common;
using Microsoft.Win32;
using Common.AppProcess;

#endregion

namespace Launcher
{
    internal class Program
    {
        /// <summary>
        /// ロック画面用のデスクトップ名
        /// </summary>
        private const string DesktopName = "UNOLockScreen";

        /// <summary>
        /// ロック画面用の仮想デスクトップクラス
        /// </summary>
        private static readonly VirtualDesktop VDesktop = new VirtualDesktop(DesktopName);

        /// <summary>
        /// ロック画面のプロセス名
        /// </summary>
        private const string ProcessName = "LockScreen";

        /// <summary>
        /// ロック画面に渡す引数
        /// </summary>
        private static string _parameters = " ";

        /// <summary>
        /// HKLM subkey that the event handler reopens; it is assigned before the watcher starts, so
        /// it is set whenever an event can arrive.
        /// </summary>
        private static string _regkeyUno;

        /// <summary>
        /// Windowsのロック判定用イベントレジスタ
        /// </summary>
        private static ManagementEventWatcher _watcher;

        /// <summary>
        /// Written by RunLockScreen and read by the event handler to decide whether the virtual
        /// desktop must be restored and disposed.
        /// </summary>
        private static bool _isWin7X86;

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
        private static extern int TerminateProcess(IntPtr hProcess, uint uExitCode);

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private static void Main(string[] args)
        {
            // The count includes this process, so any value above 1 means another launcher is
            // already running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                Environment.Exit(-1);
            if (args.Length != 3)
            {
                return;
            }
            // Because _parameters starts as a single space, arguments a, b, c produce " a b c".
            _parameters = String.Format("{0}{1} {2} {3}", _parameters, args[0], args[1], args[2]);
            _regkeyUno = "SOFTWARE\\CalnoRex\\UNO";
            try
            {
                // Backslashes are doubled twice, once for C# and once for WQL string escaping. The
                // query fires on each change of LockStatus under that key.
                var query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent " +
                                              "WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                              "AND KeyPath = 'SOFTWARE\\\\CalnoRex\\\\UNO'" +
                                              "AND ValueName='LockStatus'");
                _watcher = new ManagementEventWatcher(query);
                _watcher.EventArrived += _watcher_EventArrived;
                _watcher.Start();
            }
            catch (ManagementException err)
            {
                // If this fails, the lock screen still starts, but nothing will trigger the exit
                // path.
                Console.WriteLine("An error occurred while trying to receive an event: " + err.Message);
            }
            RunLockScreen();
            // Keeps Main alive while watcher events arrive on other threads; Environment.Exit in
            // the handler ends the wait.
            Console.ReadLine();
        }

        /// <summary>
        /// ロック画面を開始する
        /// </summary>
        private static void RunLockScreen()
        {
            // Version 6.1 on a 32-bit OS is Windows 7 x86. It gets the default desktop instead of
            // the virtual one.
            if (!Environment.Is64BitOperatingSystem
                && Environment.OSVersion.Version.Major == 6
                && Environment.OSVersion.Version.Minor == 1)
            {
                _isWin7X86 = true;
                Processes.ProcessCreate("winsta0\\default",
                    AppDomain.CurrentDomain.SetupInformation.ApplicationBase + ProcessName + ".exe",
                    _parameters);
            }

            if (!_isWin7X86)
            {
                // The desktop is shown before the process is created on it by name.
                VDesktop.ShowDesktop();
                Processes.ProcessCreate(DesktopName,
                    AppDomain.CurrentDomain.SetupInformation.ApplicationBase + ProcessName + ".exe",
                    _parameters);
            }
        }

        private static void _watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {

            // The 255 default means a missing key, a missing value (null ToString throws) or a
            // parse failure is never taken as 0.
            var lockStatus = 255;
            try
            {
                using (var regKeyUno = Registry.LocalMachine.OpenSubKey(_regkeyUno))
                {
                    if (regKeyUno != null)
                    {
                        lockStatus = int.Parse(regKeyUno.GetValue("LockStatus").ToString());
                        regKeyUno.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
            //LockStatus = 0は通常ロック画面が終了する場合に立つ。LockScreenのソースから設定される。
            if (lockStatus == 0)
            {
                // The lock screen is terminated before switching desktops, so it is gone when the
                // original desktop returns.
                KillProcesses2(ProcessName);
                if (!_isWin7X86)
                {
                    VDesktop.SwitchToOrginal();
                    VDesktop.Dispose();
                }
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Kills each process with this name and waits up to 10 seconds for each one to exit.
        /// </summary>
        private static void KillProcesses(string processName)
        {
            var procs = Process.GetProcessesByName(processName);
            foreach (var proc in procs)
            {
                proc.Kill();
                proc.WaitForExit(10000);
            }
        }

        /// <summary>
        /// Calls Win32 TerminateProcess with exit code 1 for each match, then polls every 100 ms
        /// with no timeout until the process has exited.
        /// </summary>
        private static void KillProcesses2(string processName)
        {
            var procs = Process.GetProcessesByName(processName);
            foreach (var proc in procs)
            {
                TerminateProcess(proc.Handle, 1);

                while (!proc.HasExited)
                    System.Threading.Thread.Sleep(100);
            }
        }


        #region デバッグ用ログ出し

        /// <summary>
        /// Verbose appends a yyyyMMdd date and ".log" to this prefix, giving one log file per day.
        /// </summary>
        public static readonly string DebugLogfile = UNOCommon.Consts.ProgramDataPath + "Launcher_";
        public static bool VerboseMode;

        /// <summary>
        /// Writes only when VerboseMode is set. It appends a timestamped line in Shift_JIS and
        /// swallows write errors so logging never throws to the caller.
        /// </summary>
        public static void Verbose(string message)
        {
            if (VerboseMode)
            {
                var date = DateTime.Today.ToString("yyyyMMdd");
                var log = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss : ") + message + Environment.NewLine;
                try
                {
                    CommonUtils.AppendText(DebugLogfile + date + ".log", log, Encoding.GetEncoding("Shift_JIS"));
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
