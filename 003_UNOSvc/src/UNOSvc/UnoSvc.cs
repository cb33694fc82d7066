using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using Common;
using Microsoft.Win32;
using UNOCommon;

namespace UNOSvc
{
    /// <summary>
    /// PCのロック・解除を行うサービス。一定間隔で設定ファイルとUSBドライブを調べ、UnoSvcUtils.UnoActions を実行する。
    /// </summary>
    public class UnoSvc : ServiceBase
    {
        private const int CycleMilliseconds = 5000;

        internal static readonly string InstallDirectory =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        internal static readonly string LogPath = Consts.ProgramDataPath + "Logs";
        internal static readonly string DebugLogfile = Consts.ProgramDataPath + "UNOSvc_";
        internal static readonly string TdlockFullPath = InstallDirectory + "TdLock.exe";
        internal const string HidLockCommand = "/lock";
        internal const string HidUnlockCommand = "/unlock";

        /// <summary>最後に正しく読めた設定</summary>
        internal static SettingInfo Obj = new SettingInfo();
        internal static string CurrentSettingFile = "setting.bin";

        internal static HidLockstate CurrentLockState = HidLockstate.Unlocked;
        internal static DateTime LastHidLockTime;

        // ロック条件（この製品の他の部分が立てる）
        internal static bool LockConfig;
        internal static bool LockAc;
        internal static bool LockBt;
        internal static bool LockConnection;
        internal static bool LockDg;
        internal static bool LockLocation;
        internal static bool LockSsid;
        internal static bool LockTimer;
        internal static bool ReceivedRemoteLock;
        internal static bool ReceivedRemoteWipe;
        internal static bool FullWipeAfterLock;
        internal static bool IsOutOfProvation;
        internal static readonly bool IsRegistered = false;

        // 強制解除
        internal static bool ForceUnlock;
        internal static ActionFactor ForceUnlockFactor;
        internal static char UnlockKeyDrive;
        internal static bool TempForceUnlock;
        internal static DateTime TempUnlockedTime;
        internal static TimeSpan Duration;
        internal static bool TimedForceUnlock;

        internal static readonly GeoCoordinateWatcher GeoWatcher = new GeoCoordinateWatcher();
        internal static readonly Location LastLoc = new Location();

        internal static string PhoneNumber { get { return Obj.PhoneNumber; } }
        internal static bool SendSms { get { return Obj.SendSms; } }
        internal static bool SendSmsDirect { get { return Obj.SendSmsDirect; } }
        internal static bool SendMailDirect { get { return Obj.SendMailDirect; } }
        internal static bool EjectUsbStorage { get { return Obj.EjectUsbStorage; } }
        internal static bool VerboseMode { get { return Obj.VerboseMode; } }
        internal static BiosLockType LockType { get { return Obj.BiosLockType; } }
        internal static string BspfPassword { get { return Obj.BspfPassword; } }

        internal class Location
        {
            public double Latitude;
            public double Longitude;
            public double Accuracy;
            public DateTimeOffset TimeStamp;
        }

        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _worker;
        private HashSet<char> _removableDrives = new HashSet<char>();
        private DateTime _lastCleanup;

        public UnoSvc()
        {
            ServiceName = "UNOSvc";
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(LogPath);

            // 記録されているロックをかけ直す
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalnoRex\UNO"))
            {
                if (key != null && Convert.ToInt32(key.GetValue("LockStatus", 0)) == (int)HidLockstate.Locked)
                {
                    UnoSvcUtils.UnoHidReLock();
                }
            }

            _stop.Reset();
            _worker = new Thread(() =>
            {
                do
                {
                    Cycle();
                } while (!_stop.WaitOne(CycleMilliseconds));
            }) { IsBackground = true };
            _worker.Start();
        }

        protected override void OnStop()
        {
            _stop.Set();
            _worker.Join();
        }

        internal void Cycle()
        {
            try
            {
                LoadSettings();
                CheckRemovableDrives();

                if (TempForceUnlock && DateTime.Now > TempUnlockedTime + Duration)
                {
                    UnoSvcUtils.Verbose("Cycle: Temporary unlock expired.");
                    TempForceUnlock = false;
                    UnoSvcUtils.ResetRegForceUnlock();
                }

                UnoSvcUtils.UnoActions();

                if (_lastCleanup != DateTime.Today)
                {
                    UnoSvcUtils.CleanupLogs();
                    _lastCleanup = DateTime.Today;
                }
            }
            catch (Exception e)
            {
                UnoSvcUtils.Verbose("Cycle: " + e);
            }
        }

        /// <summary>
        /// setting.bin（または setting_&lt;postfix&gt;.bin）を読む。読めないときは LockConfig を立て、前の設定を残す。
        /// </summary>
        private static void LoadSettings()
        {
            var postfix = UnoSvcUtils.FindPostfix();
            CurrentSettingFile = postfix == null ? "setting.bin" : "setting_" + postfix + ".bin";

            var temp = Path.GetTempFileName();
            try
            {
                Encryption.DecryptFile(InstallDirectory + CurrentSettingFile, temp, "<SETTING_PASSWORD>");
                using (var stream = File.OpenRead(temp))
                {
                    Obj = (SettingInfo)new XmlSerializer(typeof(SettingInfo)).Deserialize(stream);
                }
                LockConfig = false;
            }
            catch (Exception e)
            {
                UnoSvcUtils.Verbose("LoadSettings: " + CurrentSettingFile + ": " + e.Message);
                LockConfig = true;
            }
            finally
            {
                File.Delete(temp);
            }
        }

        /// <summary>
        /// 新しく挿されたリムーバブルドライブを調べ、解除キーのドライブが抜かれたら強制解除を終える。
        /// </summary>
        private void CheckRemovableDrives()
        {
            var drives = new HashSet<char>(DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => d.Name[0]));

            foreach (var drive in drives.Except(_removableDrives))
            {
                UnoSvcUtils.CheckRemovableDrive(drive, ActionFactor.UsbKey);
            }
            _removableDrives = drives;

            if (ForceUnlock && !drives.Contains(UnlockKeyDrive))
            {
                UnoSvcUtils.Verbose("CheckRemovableDrives: Unlock key drive was removed.");
                ForceUnlock = false;
                UnoSvcUtils.ResetRegForceUnlock();
            }
        }
    }
}
