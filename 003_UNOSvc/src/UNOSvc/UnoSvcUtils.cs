/*
 * Carries out the service's lock and unlock actions on the host. It runs the external lock tool
 * with lock or unlock arguments, keeps the result in UnoSvc fields and the registry, shows lock
 * screens in the interactive session, and raises alarms, event-log entries, CSV log lines and SMS
 * or mail notices. UnoActions is the decision point: it reads the UnoSvc trigger flags and the
 * configured LockType, then calls UnoHidLock, a BIOS lock, an extra app or the alarm, or calls
 * UnoUnlock when no trigger holds. A matching QR code seen by the camera, or a matching unlock.txt
 * on a removable drive, also ends in UnoUnlock. All working state sits in static fields shared by
 * camera callbacks, audio playback and callers, so StartAlarm must run before StopAlarm for the
 * saved volume to be put back.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Mail;
using NAudio.Wave;
using UNOSvc.Properties;
using Microsoft.Win32;
using System.Device.Location;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AForge.Video;
using AForge.Video.DirectShow;
using System.Management;
using Common;
using NAudio.CoreAudioApi;
using System.Text.RegularExpressions;
using System.Web;
using SettingInfo = UNOCommon.SettingInfo;
using StoppedEventArgs = NAudio.Wave.StoppedEventArgs;
using ZXing;

namespace UNOSvc
{
    /// <summary>
    /// Almost every member is static. UnoHidReUnlock and LaunchExtraApp are instance methods, so
    /// only those two need an instance.
    /// </summary>
    class UnoSvcUtils
    {
        #region Constants

        /// <summary>
        /// Caps _deviceCount, which also picks the camera StartCapture opens. With three cameras,
        /// _deviceCount becomes 2 and VideoDevices[1] is used. With one camera, VideoDevices[0] is
        /// used.
        /// </summary>
        private const int MaxVideoCams = 2;
        /// <summary>
        /// SendSms calls this endpoint with "to" and "message" query parameters.
        /// </summary>
        private const string NotificationServerUrl = "http://sms-gateway.example/uno_send_api.php";
        #endregion

        #region Private Variables
        /// <summary>
        /// UnoHidLock builds this before StartCapture, and video_NewFrame decodes every frame with
        /// it, so capture must not start before it is assigned.
        /// </summary>
        private static BarcodeReader _barcodeReader;
        /// <summary>
        /// Set by GetCamList. When false, StartCapture returns without opening a camera.
        /// </summary>
        private static bool _deviceExist;
        internal static FilterInfoCollection VideoDevices;
        /// <summary>
        /// GetCamList always leaves a device here, unconnected, so StartCapture can read IsRunning.
        /// CloseVideoSource sets it to null only after signalling a running source to stop.
        /// </summary>
        private static VideoCaptureDevice _videoSource;
        private static int _deviceCount;
        /// <summary>
        /// Set before a vendor BIOS lock starts, so a repeated UnoActions pass returns early
        /// instead of locking twice. Nothing in this class sets it back to false.
        /// </summary>
        private static volatile bool _executingBiosLock = false;
        private static MMDeviceEnumerator _devEnum;
        private static MMDevice _defaultDevice;
        /// <summary>
        /// Written by each PlaySound call and kept only so the player object stays referenced while
        /// it plays.
        /// </summary>
        private static IWavePlayer _player;
        /// <summary>
        /// Shared by PlaySound and the TenSec alarm. ClearAll disposes whatever stream is held here
        /// at that moment.
        /// </summary>
        private static WaveStream _wavStream;
        /// <summary>
        /// A non-null value means an alarm was started. StartAlarm and StopAlarm both branch on
        /// this field.
        /// </summary>
        private static WaveOut _waveOut;
        /// <summary>
        /// Holds the endpoint's mute flag and master level as they were before StartAlarm forced
        /// the sound on. StopAlarm and _waveOut_PlaybackStopped write them back.
        /// </summary>
        private static AudioSettings _lastState;

        /// <summary>
        /// Compared as ints against UnoSvc.Obj.AlarmType, so Continuous is 0 and TenSec is 1. Any
        /// other setting value makes StartAlarm and StopAlarm leave the audio alone.
        /// </summary>
        private enum AlarmType
        {
            Continuous,
            TenSec,
        }

        /// <summary>
        /// A snapshot of the default render endpoint's volume state. Because it is a struct,
        /// _lastState is a value that StartAlarm overwrites field by field.
        /// </summary>
        private struct AudioSettings
        {
            public bool Mute;
            public float MasterVolumeLevel;
        }
        #endregion

        #region ProcessAPi

        /// <summary>
        /// The member values are the Win32 CreateProcess creation flags, so members can be OR-ed
        /// into one dwCreationFlags value.
        /// </summary>
        [FlagsAttribute]
        internal enum CreateProcessFlags : uint
        {
            DebugProcess = 0x00000001,
            DebugOnlyThisProcess = 0x00000002,
            CreateSuspended = 0x00000004,
            DetachedProcess = 0x00000008,
            CreateNewConsole = 0x00000010,
            NormalPriorityClass = 0x00000020,
            IdlePriorityClass = 0x00000040,
            HighPriorityClass = 0x00000080,
            RealtimePriorityClass = 0x00000100,
            CreateNewProcessGroup = 0x00000200,
            CreateUnicodeEnvironment = 0x00000400,
            CreateSeparateWowVdm = 0x00000800,
            CreateSharedWowVdm = 0x00001000,
            CreateForcedos = 0x00002000,
            BelowNormalPriorityClass = 0x00004000,
            AboveNormalPriorityClass = 0x00008000,
            InheritParentAffinity = 0x00010000,
            InheritCallerPriority = 0x00020000,
            CreateProtectedProcess = 0x00040000,
            ExtendedStartupinfoPresent = 0x00080000,
            ProcessModeBackgroundBegin = 0x00100000,
            ProcessModeBackgroundEnd = 0x00200000,
            CreateBreakawayFromJob = 0x01000000,
            CreatePreserveCodeAuthzLevel = 0x02000000,
            CreateDefaultErrorMode = 0x04000000,
            CreateNoWindow = 0x08000000,
            ProfileUser = 0x10000000,
            ProfileKernel = 0x20000000,
            ProfileServer = 0x40000000,
            CreateIgnoreSystemDefault = 0x80000000,
        }


        #endregion

        #region ReLock
        /// <summary>
        /// Runs the lock tool and only marks the state Locked. Unlike UnoHidLock, it writes no
        /// event log, registry value, notice or lock screen.
        /// </summary>
        public static void UnoHidReLock()
        {
            Verbose("UnoHidReLock: ReLock this device");

            var psi = new ProcessStartInfo
            {
                FileName = UnoSvc.TdlockFullPath,
                Arguments = UnoSvc.HidLockCommand,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            // WaitForExit blocks the caller until the tool finishes, so CurrentLockState is
            // changed only after the tool has run.
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
            }

            UnoSvc.CurrentLockState = UNOCommon.HidLockstate.Locked;

        }

        /// <summary>
        /// Mirror of UnoHidReLock for unlocking. It sets only CurrentLockState. It does not stop
        /// the alarm, close the camera or write the registry as UnoUnlock does.
        /// </summary>
        public void UnoHidReUnlock()
        {
            Verbose("UnoHidReUnLock: ReUnLock this device");

            var psi = new ProcessStartInfo
            {
                FileName = UnoSvc.TdlockFullPath,
                Arguments = UnoSvc.HidUnlockCommand,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
            }

            UnoSvc.CurrentLockState = UNOCommon.HidLockstate.Unlocked;

        }
        #endregion

        #region HID Control
        /// <summary>
        /// Full lock sequence, in this order: event log, lock tool, registry, notices, QR camera,
        /// message selection, lock screen, extra app, then a diagnostic registry readback. Each
        /// step runs synchronously on the caller's thread, except the desktop lock screen, which
        /// goes to a task.
        /// </summary>
        public static void UnoHidLock(UNOCommon.ActionFactor fac)
        {
            // When the device is already locked, repeat calls return here. ComLock and ComErase
            // are the exceptions: they run the whole sequence again, so a remote command gets its
            // own log entry, notice and screen text.
            if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
            {
                if (fac != UNOCommon.ActionFactor.ComLock && fac != UNOCommon.ActionFactor.ComErase)
                {
                    return;
                }

            }
            // The event is logged before the lock tool is started, so it is recorded even if a
            // later step throws.
            AddEventLog(UNOCommon.UnoActionsType.Lock, fac);


            Verbose("UnoHidLock: Lock this device");

            var psi = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = UnoSvc.TdlockFullPath,
                Arguments = UnoSvc.HidLockCommand
            };
            // The tool is waited on, so every later step runs with the HID lock already applied.
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
            }

            // The in-memory state, the registry LockStatus/Factor pair and LastHIDLockTime are
            // updated together. UnoUnlock resets the same three.
            UnoSvc.CurrentLockState = UNOCommon.HidLockstate.Locked;
            setRegistry_Lock(UNOCommon.HidLockstate.Locked, fac);
            UnoSvc.LastHidLockTime = DateTime.Now;
            // The time is stored as a string value. UnoUnlock writes DateTime.MinValue here to
            // mean no lock is pending.
            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\UNO", "LastHIDLockTime", UnoSvc.LastHidLockTime, RegistryValueKind.String);

            // SendMessage waits up to one second for a location fix and then sends every enabled
            // notice before any lock screen appears.
            SendMessage(UNOCommon.UnoActionsType.Lock, fac);

            // QR unlocking is offered only for ordinary triggers. A lock caused by illegal
            // configuration or a remote lock gets no camera, and UnoUnlock refuses those cases
            // anyway.
            if (UnoSvc.Obj.UseQr)
            {
                if (!UnoSvc.LockConfig && !UnoSvc.ReceivedRemoteLock)
                {
                    // A fresh reader is made on every lock. Rotation, inverted images and the
                    // slower TryHarder search make a QR code shown at an angle or in negative
                    // still decode.
                    _barcodeReader = new BarcodeReader
                    {
                        AutoRotate = true,
                        TryInverted = true,
                        Options = new ZXing.Common.DecodingOptions { TryHarder = true }
                    };
                    // GetCamList must run first: it sets _deviceExist, VideoDevices and
                    // _deviceCount, which StartCapture relies on.
                    GetCamList();
                    StartCapture();
                }
            }

            // Remote lock, remote wipe and Timeout use fixed bilingual texts. Every other factor
            // uses the configured LockMessage1/LockMessage2, or a generic English pair when
            // LockMessage1 is empty. For example, with the factor AC and an empty LockMessage1,
            // the screen shows the two default English sentences.
            string msg1;
            string msg2;
            switch (fac)
            {
                case UNOCommon.ActionFactor.ComLock:
                    msg1 = "このPCはリモートロック命令によりロックされています。";
                    msg2 = "This system has been locked by Remote Lock Command.";
                    break;
                case UNOCommon.ActionFactor.ComErase:
                    msg1 = "リモートワイプ命令により全消去を開始します。";
                    msg2 = "This system's drive will be wiped due to Remote Wipe Command.";
                    break;
                case UNOCommon.ActionFactor.Timeout:
                    msg1 = "ロック状態が一定期間以上続いたため、全消去を開始します。";
                    msg2 = "This system's drive will be wiped due to lock state lasted for a while";
                    break;
                default:
                    if (String.IsNullOrEmpty(UnoSvc.Obj.LockMessage1))
                    {
                        msg1 = "This system has been locked.";
                        msg2 = "Please contact to system administrator.";
                    }
                    else
                    {
                        msg1 = UnoSvc.Obj.LockMessage1;
                        msg2 = UnoSvc.Obj.LockMessage2;

                    }
                    break;
            }

            // Check User is existing
            if (Environment.OSVersion.Version.Major == 10 && UnoSvc.Obj.TempUnlockByLogon && ExistLogonUser())
            {
                // Show Lockscreen on winsta0\Winlogon
                CommonUtils.ShowWindowsLockScreen();

                // Show Information for Temporary Unlock on winsta0\Default
                // Startup Process is "UNOToast.exe Message1 Message2 FactorOfLocking"

                var arg = HttpUtility.UrlEncode(msg1)
                    + " " + HttpUtility.UrlEncode(msg2 + " ")
                    + " " + HttpUtility.UrlEncode(fac.DisplayName());

                // Used only on Windows 10 when logon-based temporary unlock is on and a user is
                // logged on. The three arguments are URL-encoded, so spaces inside a message do
                // not split it. Because msg2 gets a trailing space before encoding, the second
                // argument always ends in "+" and is never empty, even when msg2 is empty.
                CommonUtils.ProcessInformation pi;
                CommonUtils.StartProcessAndBypassUac("UNOToast.exe " + arg, "winsta0\\default", out pi);
            }
            else
            {
                // This path is taken when the toast path's conditions fail. The screen is shown on
                // a thread-pool task, so UnoHidLock does not wait for the 100 ms pause and the two
                // process launches in ShowLockScreenOnDesktop2.
                Verbose("UnoHidLock: UNOSvc LockMessage1=" + UnoSvc.Obj.LockMessage1);

                // Show Lockmessage on Desktop
                Task.Factory.StartNew(
                    () => ShowLockScreenOnDesktop2(msg1, msg2, fac)
                );
            }

            // LaunchExtraApp2 waits for the app to exit, so UnoHidLock stays blocked here until
            // the extra app finishes.
            if (UnoSvc.Obj.UseExtraApp)
            {
                UnoSvcUtils.LaunchExtraApp2(UnoSvc.Obj.ExtraAppPath, UnoSvc.Obj.ExtraAppParams);
            }

            // Check HID LOck State
            // Check Registry

            using (var rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CalnoRex\UNO"))
            {
                // This readback only writes a debug line. A missing key is logged and skipped.
                if (rKey == null)
                {
                    Verbose("UnoHidLock: No entry of SOFTWARE\\CalnoRex\\UNO");
                }
                else
                {
                    // Reads back the LockStatus that setRegistry_Lock stored as an int earlier in
                    // this call.
                    UNOCommon.HidLockstate lockStatus = (UNOCommon.HidLockstate)Int32.Parse(rKey.GetValue("LockStatus").ToString());
                    Verbose("UnoHidLock: lockstatus on registry=" + lockStatus);
                }
            }


        }

        /// <summary>
        /// Starts Launcher.exe on the user desktop with the same three encoded arguments as the
        /// toast path. It reports only whether the start call succeeded.
        /// </summary>
        private static void ShowLockScreenOnDesktop(string message1, string message2, UNOCommon.ActionFactor fac)
        {
            // Show Lockmessage on Desktop
            // Startup Process is "Launcher.exe Message1 Message2 FactorOfLocking"

            var arg = HttpUtility.UrlEncode(message1)
                     + " " + HttpUtility.UrlEncode(message2 + " ")
                     + " " + HttpUtility.UrlEncode(fac.DisplayName());

            Verbose("ShowLockScreenOnDesktop: Arguments=" + arg);

            bool lockResult;

            CommonUtils.ProcessInformation pi;
            lockResult = CommonUtils.StartProcessAndBypassUac(
                "Launcher.exe " + arg,
                "winsta0\\default",
                out pi);

            Verbose("ShowLockScreenOndesktop: result=" + lockResult);

        }

        /// <summary>
        /// First locks the Windows session from the user desktop through rundll32. It then starts
        /// LockScreen.exe on the Winlogon desktop, so the lock message sits on the secure desktop
        /// that the Windows lock screen uses.
        /// </summary>
        private static void ShowLockScreenOnDesktop2(string message1, string message2, UNOCommon.ActionFactor fac)
        {
            // Show Lockmessage on Desktop
            // Startup Process is "LockScreen.exe Message1 Message2 FactorOfLocking"

            var arg = HttpUtility.UrlEncode(message1)
                     + " " + HttpUtility.UrlEncode(message2 + " ")
                     + " " + HttpUtility.UrlEncode(fac.DisplayName());

            Verbose("ShowLockScreenOnDesktop2: Arguments=" + arg);

            bool lockResult;
            CommonUtils.ProcessInformation lockWorkStationInfo;
            // The returned process fields are logged only for tracing. Nothing waits for rundll32
            // to finish.
            lockResult = CommonUtils.StartProcessAndBypassUac("rundll32.exe user32.dll,LockWorkStation", "winsta0\\default", out lockWorkStationInfo);

            Verbose("ShowLockScreenOndesktop2: result of LockWorkStation on winsta0\\default =" + lockResult
                        + " dwProcessId=" + lockWorkStationInfo.dwProcessId
                        + " hProcess=" + lockWorkStationInfo.hProcess
                        + " hThread=" + lockWorkStationInfo.hThread);

            // Added for parallel LocakWorkStation and Session0 UI

            Thread.Sleep(100);

            // Runs after the short pause above, so LockWorkStation has started before
            // LockScreen.exe opens on winsta0\winlogon.
            CommonUtils.ProcessInformation lockScreenInfo;
            lockResult = CommonUtils.StartProcessAndBypassUac(
            "LockScreen.exe " + arg, "winsta0\\winlogon", out lockScreenInfo);

            Verbose("ShowLockScreenOndesktop2: result of LockScreen on winsta0\\winlogon =" + lockResult
                        + " dwProcessId=" + lockScreenInfo.dwProcessId
                        + " hProcess=" + lockScreenInfo.hProcess
                        + " hThread=" + lockScreenInfo.hThread);
        }
        

        /// <summary>
        /// Starts UNOInform.exe on the user desktop. When either message is empty, no arguments are
        /// passed and the program starts with only its name and a trailing space.
        /// </summary>
        internal static void ShowInformationScreenOnDesktop(string message1, string message2)
        {
            string arg = String.Empty;

            if (message1 != String.Empty && message2!= String.Empty)
            {
                // Show Message on Desktop
                // Startup Process is "UNOInform.exe Message1 Message2"

                arg = HttpUtility.UrlEncode(message1)
                + " " + HttpUtility.UrlEncode(message2);
            }

            CommonUtils.ProcessInformation pi;
            var result = CommonUtils.StartProcessAndBypassUac(
                "UNOInform.exe " + arg,
                "winsta0\\default",
                out pi);

            Verbose("ShowInformationScreenOnDesktop: Result=" + result
                + " dwProcessId=" + pi.dwProcessId
                + " hProcess=" + pi.hProcess
                + " hThread=" + pi.hThread);

        }

        /// <summary>
        /// UnoSvc.InstallDirectory is joined to the file name with no separator added, so it must
        /// already end with a path separator.
        /// </summary>
        internal static void EjectUsbDrives()
        {
            CommonUtils.ProcessInformation pi;
            var result = CommonUtils.StartProcessAndBypassUac(
                UnoSvc.InstallDirectory + "UNOEject.exe ejectdevices",
                "winsta0\\default",
                out pi);

            Verbose("EjectUsbDrives: Result=" + result
                       + " dwProcessId=" + pi.dwProcessId
                       + " hProcess=" + pi.hProcess
                       + " hThread=" + pi.hThread);
        }


        /// <summary>
        /// Runs the app directly, without a shell, and blocks until it exits. A null or empty path,
        /// or a file that does not exist, only produces a debug line.
        /// </summary>
        internal void LaunchExtraApp(string appName, string param)
        {
            if (String.IsNullOrEmpty(appName))
            {
                Verbose("LaunchExtraApp: ExtraAppName is not specified.");
                return;
            }
            if (!File.Exists(appName))
            {
                Verbose("LaunchExtraApp: ExtraApp does not exist.");
                return;
            }

            Verbose("LaunchExtraApp: Execute : " + appName + " " + param);

            var psi = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = appName,
                Arguments = param
            };

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
                Verbose("LaunchExtraApp: Exit Code :" + p.ExitCode);
            }
        }

        /// <summary>
        /// Same checks as LaunchExtraApp, but the app runs through the command interpreter named by
        /// ComSpec. For appName C:\Tools\a.exe and param -x, the arguments are /c ""C:\Tools\a.exe"
        /// -x". cmd strips the outer quote pair, so a path with spaces still runs as one token.
        /// </summary>
        internal static void LaunchExtraApp2(string appName, string param)
        {
            if (String.IsNullOrEmpty(appName))
            {
                Verbose("LaunchExtraApp2: ExtraAppName is not specified.");
                return;
            }
            if (!File.Exists(appName))
            {
                Verbose("LaunchExtraApp2: ExtraApp does not exist.");
                return;
            }

            Verbose("LaunchExtraApp2: Execute : " + appName + " " + param);

            // Without ComSpec there is no interpreter to start, so the method returns without
            // running anything or logging.
            string strCmdLine = Environment.GetEnvironmentVariable("ComSpec");
            if (strCmdLine == null)
            {
                return;
            }
            var processInfo = new ProcessStartInfo
            {
                FileName = strCmdLine,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "/c \"\"" + appName + "\" " + param + "\""
            };

            var pProcess = Process.Start(processInfo);
            if (pProcess == null)
            {
                return;
            }
            try
            {
                // Standard output is redirected, so it is read to the end before waiting. This
                // keeps the child from stalling on a full output pipe while WaitForExit blocks.
                pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
                Verbose("LaunchExtraApp2: Exit Code :" + pProcess.ExitCode);
            }
            finally
            {
                pProcess.Dispose();
            }
        }

        #endregion

        #region Device Control

        /// <summary>
        /// Counts DirectShow video input devices and logs each one. A count of zero is sent through
        /// ApplicationException into the catch, which clears _deviceExist. Either way, _videoSource
        /// is replaced at the end by an unconnected device.
        /// </summary>
        private static void GetCamList()
        {
            try
            {
                VideoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                _deviceCount = VideoDevices.Count;

                if (_deviceCount == 0)
                {
                    throw new ApplicationException();
                }
                if (_deviceCount > MaxVideoCams)
                {
                    _deviceCount = MaxVideoCams;
                }
                _deviceExist = true;
                Verbose("GetCamList: VideoDevices.Count=" + _deviceCount);

                foreach (FilterInfo device in VideoDevices)
                {
                    Verbose("GetCamList: VideoDevices.Name=" + device.Name);
                    Verbose("GetCamList: " + device.Name);
                    Verbose("GetCamList: " + device.MonikerString);
                }
            }
            catch (ApplicationException)
            {
                _deviceExist = false;
                Verbose("GetCamList: No video device");
            }

            _videoSource = new VideoCaptureDevice();
        }

        /// <summary>
        /// SignalToStop asks the capture thread to end without waiting for it. The field is cleared
        /// only when the source was running.
        /// </summary>
        private static void CloseVideoSource()
        {
            if (_videoSource == null)
            {
                return;
            }

            Verbose("CloseVideoSource: _videoSource.IsRunning=" + _videoSource.IsRunning);

            if (!_videoSource.IsRunning)
            {
                return;
            }
            _videoSource.SignalToStop();
            _videoSource = null;

        }

        /// <summary>
        /// Needs GetCamList first, because _videoSource must be non-null for the IsRunning check.
        /// It opens the device at index _deviceCount - 1 and routes every frame to video_NewFrame.
        /// </summary>
        private static void StartCapture()
        {
            if (!_deviceExist)
            {
                Verbose("StartCapture: Can't start capture 'cause there's no capture device.");
                return;
            }
            if (_videoSource.IsRunning)
            {
                _videoSource.Stop();
            }

            _videoSource = new VideoCaptureDevice(VideoDevices[_deviceCount - 1].MonikerString);
            _videoSource.NewFrame += video_NewFrame;
            _videoSource.Start();
            Verbose("StartCapture: Capture start!");

        }

        /// <summary>
        /// Runs on the capture thread once per frame. The frame is cloned, so decoding works on a
        /// bitmap this handler owns and disposes right after use. Frames without a readable code
        /// return at once.
        /// </summary>
        private static void video_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            var bitmap = (Bitmap)eventArgs.Frame.Clone();
            var decResult = _barcodeReader.Decode(bitmap);
            bitmap.Dispose();
            if (decResult == null)
            {
                return;
            }

            // QRコードを解析できた
            Verbose("video_NewFrame: Decoded QR Code");

            // パスワードと QR コードが一致した場合、一時的にロックを解除する
            if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked && decResult.Text == UnoSvc.Obj.UnlockKey)
            {
                // Reached only while locked and when the decoded text equals UnlockKey exactly.
                Verbose("video_NewFrame: QR Code match password. System is temporary unlocked");
                PlaySound(UNOSvc.Properties.Resources.Seikai01);

                // 時限強制解除機能追加準備
                UnoSvc.TempForceUnlock = true;
                // Starts the temporary unlock window. With Interval set to 30, the window expires
                // 30 minutes after TempUnlockedTime, which the next debug line prints.
                UnoSvc.TempUnlockedTime = DateTime.Now;
                UnoSvc.Duration = TimeSpan.FromMinutes(UnoSvc.Obj.Interval);

                // Records ForceUnlock=1 with the QRCode factor in the registry before the unlock
                // tool runs.
                SetRegForceUnlock(UNOCommon.ActionFactor.QRCode);
                Verbose("video_NewFrame: Timer will be expired on " + (UnoSvc.TempUnlockedTime + UnoSvc.Duration));

                UnoUnlock(UNOCommon.ActionFactor.QRCode);
                // The camera is released after the unlock attempt, so no further frames are
                // decoded for this lock.
                CloseVideoSource();


            }
            else
            {
                // Every frame that decodes to a different text plays the failure sound, so a wrong
                // code held in view repeats it frame after frame.
                if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked && decResult.Text != UnoSvc.Obj.UnlockKey)
                {
                    PlaySound(UNOSvc.Properties.Resources.Huseikai01);
                    Verbose("video_NewFrame: QR Code does not match password.");
                }
                else
                {
                    // A readable code seen while not locked is only logged.
                    Verbose("video_NewFrame: LockState: " + UnoSvc.CurrentLockState);
                }
            }
        }
        #endregion

        #region Unlock
        /// <summary>
        /// Reverses UnoHidLock. It kills UNOToast, runs the unlock tool, resets the state, the
        /// registry and LastHidLockTime, then stops the alarm, closes the camera and logs the
        /// event. The guards at the top can refuse the unlock entirely, so callers cannot assume
        /// the state is Unlocked afterwards.
        /// </summary>
        internal static void UnoUnlock(UNOCommon.ActionFactor fac)
        {
            // Locks from illegal configuration, remote lock or remote wipe are never lifted here.
            // This holds for every caller, including the QR, unlock.txt and UnoActions paths.
            if (UnoSvc.LockConfig || UnoSvc.ReceivedRemoteLock || UnoSvc.ReceivedRemoteWipe)
            {
                return;
            }

            // FullWipeAfterLockフラグが立っている場合の取り扱い

            if (UnoSvc.FullWipeAfterLock)
            {
                // A pending full wipe still inside probation is cancelled and the unlock goes
                // ahead. Outside probation, the method returns and the device stays locked.
                if (!UnoSvc.IsOutOfProvation)
                {
                    // Torisage phase will turn in main logic
                    UnoSvc.FullWipeAfterLock = false;
                }
                else
                {
                    // 取り消し不能状況の割り込みはアンロック実施せず、ロック状態ロック画面でキープ。
                    return;
                }
            }

            // Fixed for kill process of UNOToast

            CommonUtils.KillProcesses("UNOToast");

            // The UNOToast processes that UnoHidLock may have started were killed just above,
            // before the unlock tool runs.
            Verbose("UNOUnlock: Unlock this device due to " + fac);

            var psi = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = UnoSvc.TdlockFullPath,
                Arguments = UnoSvc.HidUnlockCommand
            };

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
            }


            UnoSvc.CurrentLockState = UNOCommon.HidLockstate.Unlocked;
            setRegistry_Lock(UNOCommon.HidLockstate.Unlocked, fac);
            // DateTime.MinValue is stored as the no-lock marker in both the field and the
            // registry.
            UnoSvc.LastHidLockTime = DateTime.MinValue;

            CommonUtils.SetRegistryValue(@"SOFTWARE\CalnoRex\UNO", "LastHIDLockTime", UnoSvc.LastHidLockTime, RegistryValueKind.String);

            // Puts back the volume saved by StartAlarm and releases any alarm playback. The call
            // does nothing when no alarm is active.
            StopAlarm();
            CloseVideoSource();
            UnoSvcUtils.AddEventLog(UNOCommon.UnoActionsType.Unlock, fac);

        }
        #endregion

        #region Sounds Control

        /// <summary>
        /// Runs auditpol.exe from the system folder twice for the same audit category, first
        /// enabling failure auditing and then success auditing. Each run is waited on, so the two
        /// changes are applied in that order.
        /// </summary>
        public static void SetSecurityPolicy()
        {
            string procPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\auditpol.exe";

            using (Process p = new Process())
            {
                p.StartInfo.FileName = procPath;
                p.StartInfo.Arguments = "/set /category:{69979849-797A-11D9-BED3-505054503030} /failure:enable";
                p.Start();
                p.WaitForExit();
            }

            using (Process p = new Process())
            {
                p.StartInfo.FileName = procPath;
                p.StartInfo.Arguments = "/set /category:{69979849-797A-11D9-BED3-505054503030} /success:enable";
                p.Start();
                p.WaitForExit();

            }


        }

        /// <summary>
        /// Plays an embedded WAV resource on output device 0 with 250 ms latency. It returns right
        /// away while playback continues in the background.
        /// </summary>
        public static void PlaySound(UnmanagedMemoryStream soundFile)
        {
            _player = CreateDevice(0, 250);
            _wavStream = new WaveFileReader(soundFile);
            _player.Init(_wavStream);
            _player.Play();
        }

        /// <summary>
        /// Returns a WaveOut typed as IWavePlayer, which is why the TenSec alarm can cast the
        /// result back to WaveOut.
        /// </summary>
        private static IWavePlayer CreateDevice(int id, int latency)
        {
            var w = new WaveOut();
            w.DeviceNumber = id;
            w.DesiredLatency = latency;
            return w;
        }

        /// <summary>
        /// Looks for a default multimedia render endpoint. On first start, it saves that endpoint's
        /// mute and level into _lastState, sets the level to 0.0 decibels, unmutes, and starts the
        /// configured alarm. Without an endpoint, it only logs.
        /// </summary>
        private static void StartAlarm()
        {
            Verbose("StartAlarm: Alarm started.");

            _devEnum = new MMDeviceEnumerator();

            if (_devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {

                // An alarm is already active: the volume is forced again, but _lastState is left
                // alone, so the state captured at the first start is the one put back later.
                if (_waveOut != null)
                {
                    _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = 0.0f;
                    _defaultDevice.AudioEndpointVolume.Mute = false;
                    return;
                }

                _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                _lastState.Mute = _defaultDevice.AudioEndpointVolume.Mute;
                _lastState.MasterVolumeLevel = _defaultDevice.AudioEndpointVolume.MasterVolumeLevel;

                _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = 0.0f;
                _defaultDevice.AudioEndpointVolume.Mute = false;

                Verbose("StartAlarm: Mute:" + _lastState.Mute +
                        " VolumeLevel:" + _lastState.MasterVolumeLevel);

                // C# matches switch labels by value, not position, so the default listed first
                // only handles AlarmType values other than 0 and 1. Those return before any
                // playback begins.
                switch (UnoSvc.Obj.AlarmType)
                {
                    default:
                        return;
                    // The alarm resource is wrapped in LoopStream and plays until StopAlarm. No
                    // PlaybackStopped handler is attached, so only StopAlarm restores the volume.
                    case (int)AlarmType.Continuous:
                        var reader = new WaveFileReader(Resources._01);
                        var loop = new LoopStream(reader);
                        _waveOut = new WaveOut();
                        _waveOut.Init(loop);
                        _waveOut.Play();
                        Verbose("StartAlarm: Alarm started.");
                        break;
                    // Plays the ten-second clip once. _waveOut_PlaybackStopped restores the saved
                    // volume when playback stops.
                    case (int)AlarmType.TenSec:
                        _waveOut = (WaveOut)CreateDevice(0, 200);
                        _wavStream = new WaveFileReader(Resources.Alarm10sec);
                        _waveOut.Init(_wavStream);
                        _waveOut.PlaybackStopped += _waveOut_PlaybackStopped;
                        _waveOut.Play();
                        Verbose("StartAlarm: Alarm started.");
                        break;
                }


            }
            else
            {
                Verbose("StartAlarm: No Audio Endpoint is found.");
            }

        }

        /// <summary>
        /// Acts only when _waveOut is set. It restores the saved mute and level first, then
        /// releases playback according to AlarmType. With no render endpoint, the playback objects
        /// are kept.
        /// </summary>
        internal static void StopAlarm()
        {
            if (_waveOut != null)
            {
                _devEnum = new MMDeviceEnumerator();
                if (_devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                    _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = _lastState.MasterVolumeLevel;
                    _defaultDevice.AudioEndpointVolume.Mute = _lastState.Mute;

                    switch (UnoSvc.Obj.AlarmType)
                    {
                        default:
                            return;
                        // The looping player is stopped, disposed and cleared here, so the next
                        // StartAlarm takes the first-start path again.
                        case (int)AlarmType.Continuous:
                            _waveOut.Stop();
                            _waveOut.Dispose();
                            _waveOut = null;
                            Verbose("StopAlarm: Alarm stopped.");
                            break;
                        // ClearAll releases both the player and the reader of the ten-second clip.
                        case (int)AlarmType.TenSec:
                            ClearAll();
                            Verbose("StopAlarm: Alarm stopped.");
                            break;
                    }
                }
                else
                {
                    Verbose("StopAlarm: No Audio Endpoint is found.");
                }
            }
            else
            {
                Verbose("StopAlarm: Not playing...");
            }


        }

        /// <summary>
        /// Restores the volume saved in _lastState once the ten-second clip stops. It does not
        /// clear _waveOut; StopAlarm does that through ClearAll.
        /// </summary>
        private static void _waveOut_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            _devEnum = new MMDeviceEnumerator();
            if (_devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = _lastState.MasterVolumeLevel;
                _defaultDevice.AudioEndpointVolume.Mute = _lastState.Mute;
            }
            else
            {
                Verbose("_waveOut_PlaybackStopped: No Audio Endpoint is found.");
            }
        }

        /// <summary>
        /// Each object is stopped or disposed only if present, and both fields are cleared
        /// unconditionally, so calling this twice is harmless.
        /// </summary>
        private static void ClearAll()
        {
            if (_waveOut != null)
            {
                _waveOut.Stop();
                _waveOut.Dispose();
            }

            if (_wavStream != null)
            {
                _wavStream.Dispose();
            }

            _waveOut = null;
            _wavStream = null;

        }
        #endregion

        #region Unlock/Lock

        /// <summary>
        /// Picks a single factor from the trigger flags in fixed priority: remote lock first, then
        /// AC, Bluetooth, lost connection, default gateway, location, SSID, timer, illegal
        /// configuration and remote wipe. For example, with LockAc and LockSsid both set, the
        /// result is AC. With no flag set, it is Unknown.
        /// </summary>
        public static UNOCommon.ActionFactor GetActionFactor()
        {
            // Factor is set to Unknown for Lock not on ActionFactor as locked
            var factor = UNOCommon.ActionFactor.Unknown;

            if (UnoSvc.ReceivedRemoteLock)
            {
                factor = UNOCommon.ActionFactor.ComLock;
            }
            else if (UnoSvc.LockAc)
            {
                factor = UNOCommon.ActionFactor.AC;
            }
            else if (UnoSvc.LockBt)
            {
                factor = UNOCommon.ActionFactor.Bluetooth;
            }
            else if (UnoSvc.LockConnection)
            {
                factor = UNOCommon.ActionFactor.LostConnection;
            }
            else if (UnoSvc.LockDg)
            {
                factor = UNOCommon.ActionFactor.DefaultGateway;
            }
            else if (UnoSvc.LockLocation)
            {
                factor = UNOCommon.ActionFactor.Location;
            }
            else if (UnoSvc.LockSsid)
            {
                factor = UNOCommon.ActionFactor.SSID;
            }
            else if (UnoSvc.LockTimer)
            {
                factor = UNOCommon.ActionFactor.Timer;
            }
            else if (UnoSvc.LockConfig)
            {
                factor = UNOCommon.ActionFactor.IllegalConf;
            }
            // 2014-07-16コード追加分
            else if (UnoSvc.ReceivedRemoteWipe)
            {
                factor = UNOCommon.ActionFactor.ComErase;
            }
            return factor;
        }

        /// <summary>
        /// The lock branch runs when a sensor trigger holds and none of ForceUnlock,
        /// TempForceUnlock or TimedForceUnlock is set. It also runs, regardless of those unlock
        /// flags, when LockConfig, a remote lock, a remote wipe or FullWipeAfterLock is set,
        /// because &amp;&amp; binds tighter than ||. LockSsid and LockTimer count only when out of
        /// probation or already locked.
        /// </summary>
        internal static void UnoActions()
        {
            if (UnoSvc.EjectUsbStorage)
            {
                // Ejection is done on every pass, before the lock or unlock decision.
                EjectUsbDrives();
            }

            // Determine how to action (Lock or Unlock)

            if ((UnoSvc.LockAc || UnoSvc.LockBt || UnoSvc.LockConnection || UnoSvc.LockDg ||
                UnoSvc.LockLocation ||
                UnoSvc.LockSsid && (UnoSvc.IsOutOfProvation || (!UnoSvc.IsOutOfProvation && UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)) ||
                UnoSvc.LockTimer && ((!UnoSvc.IsOutOfProvation && UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked) || (UnoSvc.IsOutOfProvation))) &&
                (!UnoSvc.ForceUnlock && !UnoSvc.TempForceUnlock && !UnoSvc.TimedForceUnlock) ||
                (UnoSvc.LockConfig || UnoSvc.ReceivedRemoteLock || UnoSvc.ReceivedRemoteWipe || UnoSvc.FullWipeAfterLock))
            {
                //Lock routine selection by ActionFactor
                UNOCommon.ActionFactor actionFactor = GetActionFactor();

                // Start Sound Alarm
                if (UnoSvc.Obj.UseSoundArarm)
                {
                    // The alarm starts before the lock, so it sounds while the lock tool runs.
                    StartAlarm();
                }

                // Execute Lock
                if ((UnoSvc.Obj.LockType == (int)SettingInfo.Lock.HidLock) ||
                    UnoSvc.LockConfig || UnoSvc.ReceivedRemoteLock || UnoSvc.ReceivedRemoteWipe || UnoSvc.FullWipeAfterLock)
                {
                    // Force HID Lock due to Illegal Configuration found
                    // Also UNO Settings are opened by User

                    Verbose("UnoActions: Executing HID Lock");
                    // This check also stops ComLock and ComErase from re-running UnoHidLock once
                    // the device is locked.
                    if (UnoSvc.CurrentLockState != UNOCommon.HidLockstate.Locked)
                    {
                        UnoSvcUtils.UnoHidLock(actionFactor);
                    }
                }
                else
                {
                    if (UnoSvc.LockConfig || UnoSvc.ReceivedRemoteLock || UnoSvc.FullWipeAfterLock || UnoSvc.ReceivedRemoteWipe)
                    {
                        // Do not execute Lock Extra-actions due to Illegal Configuration found
                        return;
                    }

                    // Non-HID lock types, chosen by the configured LockType.
                    switch ((SettingInfo.Lock)UnoSvc.Obj.LockType)
                    {
                        case SettingInfo.Lock.None:
                            break;
                        case SettingInfo.Lock.BiosLock:
                            Verbose("UnoActions: Executing BIOS Lock");

                            switch (UnoSvc.LockType)
                            {
                                case UNOCommon.BiosLockType.None:
                                    break;
                                case UNOCommon.BiosLockType.Fujitsu:
                                    // Fujitsu path: the guard makes a second pass return before a
                                    // second lock. The lock call gets the stored BIOS password, a
                                    // Reboot event is logged, then the system restarts.
                                    if (_executingBiosLock)
                                    {
                                        Verbose("UnoActions: BIOS Lock is already executing...");
                                        return;
                                    }

                                    Verbose("UnoActions: BIOS Lock Type : Fujitsu");
                                    _executingBiosLock = true;
                                    Bspf.ExecuteLock(UnoSvc.BspfPassword);
                                    AddEventLog(UNOCommon.UnoActionsType.Reboot, UNOCommon.ActionFactor.Password);
                                    CommonUtils.SystemRestart();
                                    break;
                                case UNOCommon.BiosLockType.Panasonic:
                                    if (_executingBiosLock)
                                    {
                                        Verbose("UnoActions: BIOS Lock is already executing...");
                                        return;
                                    }

                                    Verbose("UnoActions: BIOS Lock Type : Panasonic");
                                    _executingBiosLock = true;
                                    // The Panasonic path sends the lock notice before the BIOS
                                    // lock and the shutdown, since nothing after the shutdown call
                                    // can send it.
                                    SendMessage(UNOCommon.UnoActionsType.Lock, actionFactor);
                                    PanaBios.ExecuteLock();
                                    AddEventLog(UNOCommon.UnoActionsType.Shutdown, UNOCommon.ActionFactor.Password);
                                    CommonUtils.SystemShutdown();
                                    break;
                                default:
                                    // Any BIOS lock type not handled above falls back to the HID
                                    // lock.
                                    UnoSvcUtils.UnoHidLock(actionFactor);
                                    break;
                            }
                            break;
                        case SettingInfo.Lock.LaunchApp:
                            // The extra app runs only once per lock episode. The unlock branch
                            // clears _extraAppLaunched, so the next episode runs it again.
                            if (_extraAppLaunched)
                            {
                                break;
                            }
                            UnoSvcUtils.LaunchExtraApp2(UnoSvc.Obj.ExtraAppPath, UnoSvc.Obj.ExtraAppParams);
                            _extraAppLaunched = true;
                            break;
                        case SettingInfo.Lock.Alarm:
                            UnoSvcUtils.StartAlarm();

                            break;
                        default:
                            // Lock types not listed here, including WindowsLock, Shutdown, Reboot
                            // and ShowLockScreen, show the Windows lock screen.
                            CommonUtils.ShowWindowsLockScreen();
                            break;
                    }
                }
            }
            else
            {
                // Execute Unlock in the case that criteria to lock is cleared

                switch ((SettingInfo.Lock)UnoSvc.Obj.LockType)
                {
                    default:
                        break;
                    case SettingInfo.Lock.HidLock:
                        // An HID lock lifts automatically only while locked, and either NoUnlock
                        // is off or a force flag is set. The factor follows the first set flag:
                        // ForceUnlock uses its stored factor; TempForceUnlock uses QRCode when QR
                        // is enabled and UsbKey otherwise; TimedForceUnlock uses OffHour;
                        // otherwise it is Recover.
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked &&
                            (!UnoSvc.Obj.NoUnlock || UnoSvc.ForceUnlock || UnoSvc.TempForceUnlock || UnoSvc.TimedForceUnlock))
                        {
                            StopAlarm();
                            UNOCommon.ActionFactor fac;
                            if (UnoSvc.ForceUnlock)
                                fac = UnoSvc.ForceUnlockFactor;
                            else if (UnoSvc.TempForceUnlock)
                                fac = UnoSvc.Obj.UseQr ? UNOCommon.ActionFactor.QRCode : UNOCommon.ActionFactor.UsbKey;
                            else if (UnoSvc.TimedForceUnlock)
                                fac = UNOCommon.ActionFactor.OffHour;
                            else
                                fac = UNOCommon.ActionFactor.Recover;
                            UnoUnlock(fac);
                        }
                        break;
                    // The remaining lock types lift a held HID lock with the Recover factor.
                    case SettingInfo.Lock.WindowsLock:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        UnoSvcUtils.StopAlarm();
                        break;
                    case SettingInfo.Lock.LaunchApp:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        // Clears the once-per-episode marker so the next LaunchApp lock starts the
                        // app again.
                        _extraAppLaunched = false;
                        break;
                    case SettingInfo.Lock.BiosLock:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        break;
                    case SettingInfo.Lock.Alarm:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        UnoSvcUtils.StopAlarm();
                        break;
                    case SettingInfo.Lock.Shutdown:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        break;
                    case SettingInfo.Lock.Reboot:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        break;
                    case SettingInfo.Lock.None:
                        if (UnoSvc.CurrentLockState == UNOCommon.HidLockstate.Locked)
                        {
                            UnoUnlock(UNOCommon.ActionFactor.Recover);
                        }
                        break;
                    // ShowLockScreen takes no action when the triggers clear.
                    case SettingInfo.Lock.ShowLockScreen:
                        break;
                }
            }


        }

        #endregion

        #region Function get Current Location

        /// <summary>
        /// Waits up to one second for the watcher to start. A fix is accepted only with a
        /// horizontal accuracy under 1000 metres; otherwise LastLoc keeps its earlier values.
        /// Unlike SendMessage, this does not update LastLoc.TimeStamp.
        /// </summary>
        private static void GetCurrentLocation()
        {
            bool locationStarted = UnoSvc.GeoWatcher.TryStart(false, new System.TimeSpan(0, 0, 0, 1));

            if (locationStarted)
            {
                GeoCoordinate loc = UnoSvc.GeoWatcher.Position.Location;
                if (loc.HorizontalAccuracy < 1000)
                {
                    UnoSvc.LastLoc.Accuracy = loc.HorizontalAccuracy;
                    UnoSvc.LastLoc.Latitude = loc.Latitude;
                    UnoSvc.LastLoc.Longitude = loc.Longitude;
                    Verbose("GetCurrentLocation: Got location. " +
                        "Lat:" + loc.Latitude + " Long:" + loc.Longitude + " Accuracy:" + loc.HorizontalAccuracy);
                }
            }

        }
        #endregion

        #region Log Control
        /// <summary>
        /// Writes an Information entry to the Windows event log under the UnoSvc source, creating
        /// the source if missing. Lock through RemoveWifiProfile map to IDs 1001 to 1005, other
        /// listed types use 0, and values outside the switch throw. For a registered service, it
        /// also appends a CSV line: UTC time, action number, message, then latitude, longitude and
        /// accuracy.
        /// </summary>
        internal static void AddEventLog(UNOCommon.UnoActionsType act, UNOCommon.ActionFactor fac, string optionString = "")
        {
            if (!EventLog.SourceExists("UnoSvc"))
            {
                EventLog.CreateEventSource("UnoSvc", "");
            }

            int eventID = 0;
            switch (act)
            {
                case UNOCommon.UnoActionsType.Lock:
                    eventID = 1001;
                    break;
                case UNOCommon.UnoActionsType.Unlock:
                    eventID = 1002;
                    break;
                case UNOCommon.UnoActionsType.Shutdown:
                    eventID = 1003;
                    break;
                case UNOCommon.UnoActionsType.Erase:
                    eventID = 1004;
                    break;
                case UNOCommon.UnoActionsType.RemoveWifiProfile:
                    eventID = 1005;
                    break;
                case UNOCommon.UnoActionsType.Unknown:
                case UNOCommon.UnoActionsType.WindowsLock:
                case UNOCommon.UnoActionsType.Reboot:
                case UNOCommon.UnoActionsType.LaunchApp:
                case UNOCommon.UnoActionsType.Alerm:
                case UNOCommon.UnoActionsType.None:
                case UNOCommon.UnoActionsType.Other:
                    // ignored
                    break;
                default:
                    throw new ArgumentOutOfRangeException("act", act, null);
            }

            // For example, Lock with the factor AC gives "Action : <Lock name> / Factor : <AC
            // name>", where each name comes from DisplayName. An option string is then appended in
            // parentheses.
            string message = "Action : " + act.DisplayName() + " / Factor : " + fac.DisplayName();

            if (!String.IsNullOrEmpty(optionString))
            {
                message = message + " (" + optionString + ")";
            }
            EventLog.WriteEntry("UnoSvc",
                message,
                EventLogEntryType.Information,
                eventID);

            if (UnoSvc.IsRegistered)
            {
                GetCurrentLocation();

                // Write event log to log file

                string appLogPath = UnoSvc.LogPath + @"\UnoActionLog.csv";
                string log = DateTime.UtcNow
                             + "," + (int)act + ","
                             + message + ",";

                // A NaN latitude means no fix has ever been stored. Three empty fields are written
                // so each line keeps the same column count.
                if (double.IsNaN(UnoSvc.LastLoc.Latitude))
                {
                    log += string.Empty + "," + string.Empty + "," + string.Empty + Environment.NewLine;
                }
                else
                {
                    log += UnoSvc.LastLoc.Latitude + "," + UnoSvc.LastLoc.Longitude + ","
                           + UnoSvc.LastLoc.Accuracy + Environment.NewLine;
                }
                System.Threading.Thread.Sleep(1000);
                LoggingToFile(appLogPath, log);
                Verbose("AddEventLog: Wrote logs to file.");
            }
        }

        /// <summary>
        /// FileMode.Append creates the file if needed and writes at its end. FileShare.ReadWrite
        /// lets other readers and writers keep the CSV open at the same time. The synchronized
        /// wrapper serialises writes only through this one writer instance.
        /// </summary>
        private static void LoggingToFile(string path, string logContent)
        {

            using (var inFileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var inStreamWriter = new StreamWriter(inFileStream, Encoding.GetEncoding("UTF-8")))
                {
                    using (var tw = TextWriter.Synchronized(inStreamWriter))
                    {
                        tw.Write(logContent);
                        tw.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Logs free text with the fixed event ID 9999 and the given entry type. Only Error entries
        /// also reach the CSV, and there the message text sits in the factor column under the Other
        /// action number.
        /// </summary>
        internal static void AddEventLog2(string message, EventLogEntryType type)
        {
            if (!EventLog.SourceExists("UnoSvc"))
            {
                EventLog.CreateEventSource("UnoSvc", "");
            }

            string msg = "Message : " + message;
            EventLog.WriteEntry("UnoSvc",
                msg,
                type,
                9999);

            if (UnoSvc.IsRegistered && type == EventLogEntryType.Error)
            {
                GetCurrentLocation();

                // Write event log to log file

                string appLogPath = UnoSvc.LogPath + @"\UnoActionLog.csv";
                string log = DateTime.UtcNow
                             + ","
                             + (int)UNOCommon.UnoActionsType.Other
                             + ",Action : " + UNOCommon.UnoActionsType.Other.DisplayName() + "/ Factor : " +
                             message + ",";

                if (double.IsNaN(UnoSvc.LastLoc.Latitude))
                {
                    log += string.Empty + "," + string.Empty + "," + string.Empty + Environment.NewLine;
                }
                else
                {
                    log += UnoSvc.LastLoc.Latitude + "," + UnoSvc.LastLoc.Longitude + ","
                           + UnoSvc.LastLoc.Accuracy + Environment.NewLine;
                }
                System.Threading.Thread.Sleep(1000);
                LoggingToFile(appLogPath, log);
                Verbose("AddEventLog2: Wrote logs to file.");
            }
        }

        #endregion

        #region Registry Control
        /// <summary>
        /// CreateSubKey opens the HKLM key or creates it. LockStatus is stored as an int DWORD.
        /// Factor, an enum rather than an Int32, is stored by SetValue as its string name.
        /// </summary>
        private static void setRegistry_Lock(UNOCommon.HidLockstate state, UNOCommon.ActionFactor fac)
        {
            var software = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CalnoRex\UNO");

            if (software == null)
            {
                return;
            }

            software.SetValue("LockStatus", (int)state);
            software.SetValue("Factor", fac);
            software.Flush();
            software.Close();
        }
        /// <summary>
        /// Stores ForceUnlock=1 and the factor name, so the unlock cause is written down alongside
        /// the lock state.
        /// </summary>
        internal static void SetRegForceUnlock(UNOCommon.ActionFactor fac)
        {
            var software = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CalnoRex\UNO");

            if (software == null)
            {
                return;
            }

            software.SetValue("ForceUnlock", 1);
            software.SetValue("ForceUnlockFactor", fac);
            software.Flush();
            software.Close();
        }

        /// <summary>
        /// Clears the force-unlock record by writing 0 and an empty factor string.
        /// </summary>
        internal static void ResetRegForceUnlock()
        {
            var software = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CalnoRex\UNO");

            if (software == null)
            {
                return;
            }

            software.SetValue("ForceUnlock", 0);
            software.SetValue("ForceUnlockFactor", string.Empty);
            software.Flush();
            software.Close();
        }
        #endregion

        #region Miscellaneous(Log cleaning / Check Keyturn / SendMessage notifications)
        /// <summary>
        /// Deletes Location_YYYYMMDD.csv files whose date is more than 90 days before today. A file
        /// exactly 90 days old is kept; one 91 days old is removed. A name that fails to parse, or
        /// an impossible date, is caught and logged per file, and the loop continues.
        /// </summary>
        internal static void CleanupLogs()
        {
            // ネットワークログが90日以上前の場合は消去する
            var today = System.DateTime.Today;


            string[] locFileList = Directory.GetFiles(UnoSvc.LogPath, "Location_????????.csv");
            foreach (var path in locFileList)
            {
                try
                {
                    // The last 12 characters are the 8 date digits followed by ".csv", so this
                    // takes the YYYYMMDD part.
                    var found = path.Substring(path.Length - 12, 8);
                    int year = int.Parse(found.Substring(0, 4));
                    int month = int.Parse(found.Substring(4, 2));
                    int day = int.Parse(found.Substring(6, 2));
                    var historyDay = new DateTime(year, month, day);

                    if (historyDay.AddDays(90) >= today)
                    {
                        continue;
                    }
                    File.Delete(path);

                    Verbose("CleanupLogs: Deleted " + path);
                }
                catch
                {
                    Verbose("CleanupLogs: Exception");
                }
            }
        }

        /// <summary>
        /// Handles an inserted removable drive in three steps: an unlock.txt password check, a
        /// settings-file import, then an optional ejection. A correct regular key refused by the
        /// guard below returns before the import and the ejection.
        /// </summary>
        internal static void CheckRemovableDrive(char driveLetter, UNOCommon.ActionFactor fac)
        {
            #region Force Unlock

            // Unlock.txt による強制解除
            if (File.Exists(driveLetter + ":\\unlock.txt"))
            {
                Verbose("CheckRemovableDrive: Found unlock.txt.");

                string strPass = "";
                try
                {
                    using (var sr = new StreamReader(driveLetter + @":\unlock.txt", Encoding.UTF8))
                    {
                        strPass = sr.ReadToEnd();
                    }
                    Verbose("CheckRemovableDrive: Read password in unlock.txt.");
                }
                catch (Exception e)
                {
                    Verbose("CheckRemovableDrive: Failed to read password : " + e.Message);
                }

                // A failed read leaves strPass empty, so it is reported as an empty key. The
                // comparisons below are exact, so a trailing newline in the file makes a key fail
                // to match.
                if (strPass == String.Empty)
                {
                    AddEventLog2("Detected Unlock Key in unlock.txt is empty.", EventLogEntryType.Warning);

                    Verbose("CheckRemovableDrive: Detected Unlock Key in unlock.txt is empty.");
                }
                else
                {
                    // The super password skips the configuration and remote checks made in this
                    // method, though UnoUnlock still applies its own guards. FullWipeAfterLock is
                    // cleared only after UnoUnlock returns, so that call still sees the wipe flag.
                    if (strPass == "<SUPER_UNLOCK_PASSWORD>")
                    {
                        UnoSvc.ForceUnlock = true;
                        UnoSvc.ForceUnlockFactor = fac;
                        UnoSvc.UnlockKeyDrive = driveLetter;
                        UnoSvcUtils.SetRegForceUnlock(fac);
                        Verbose("CheckRemovableDrive: Unlock password match. System is unlocked.");
                        UnoUnlock(fac);

                        // 全消去予定でも、解除FD提示により全消去はキャンセルする
                        UnoSvc.FullWipeAfterLock = false;

                        UnoSvcUtils.StopAlarm();
                        AddEventLog2("Detected super password in unlock.txt.", EventLogEntryType.Information);
                    }
                    else
                    {
                        // A match with the configured UnlockKey sets the same force-unlock state
                        // as the super password. It first refuses when illegal configuration, a
                        // remote lock, a remote wipe or a pending full wipe is flagged.
                        if (strPass == UnoSvc.Obj.UnlockKey)
                        {
                            // If below conditions are matched, does not execute regular unlock action.

                            if (UnoSvc.LockConfig || UnoSvc.ReceivedRemoteLock || UnoSvc.ReceivedRemoteWipe || UnoSvc.FullWipeAfterLock)
                            {
                                return;
                            }

                            UnoSvc.ForceUnlock = true;
                            UnoSvc.ForceUnlockFactor = fac;
                            UnoSvc.UnlockKeyDrive = driveLetter;
                            UnoSvcUtils.SetRegForceUnlock(fac);
                            Verbose("CheckRemovableDrive: Unlock password match. System is unlocked.");
                            UnoUnlock(fac);
                            UnoSvcUtils.StopAlarm();
                            AddEventLog2("Detected correct UnlockKey in unlock.txt.", EventLogEntryType.Information);
                        }
                        else
                        {
                            AddEventLog2("Detected incorrect UnlockKey in unlock.txt.", EventLogEntryType.Warning);

                            Verbose("CheckRemovableDrive: Detected incorrect UnlockKey in unlock.txt.");
                        }
                    }
                }
            }
            #endregion

            #region Setting import
            // With the default setting.bin in use, a drive holding exactly one setting_*.bin
            // imports that file instead. For example, a lone setting_abc.bin is taken. Zero or
            // several matches fall back to setting.bin. With a non-default file in use, only that
            // same name is looked for.
            string targetFile = "setting.bin";

            if (UnoSvc.CurrentSettingFile == "setting.bin")
            {
                var di = new DirectoryInfo(driveLetter + @":\");
                FileInfo[] fi = di.GetFiles("setting_*.bin");
                if (fi.Length == 1)
                {
                    targetFile = fi[0].Name;
                }
            }
            else
            {
                targetFile = UnoSvc.CurrentSettingFile;
            }

            if (File.Exists(driveLetter + @":\" + targetFile))
            {
                Verbose("CheckRemovableDrive: Found " + targetFile + " in USB key." );

                string strLogPath = driveLetter + @":\copyLog.csv";

                try
                {
                    // The header is written once, when the drive's copyLog.csv does not exist yet.
                    if (!File.Exists(strLogPath))
                    {
                        // write header

                        CommonUtils.AppendText(strLogPath, "Timestamp, Hostname, Result" +
                                                            Environment.NewLine, Encoding.UTF8);
                    }

                    // Check whether decrypted setting.bin

                    Encryption.DecryptFile(driveLetter + @":\" + targetFile, driveLetter + @":\temp.xml", "<SETTING_PASSWORD>");

                    // The decryption into temp.xml above only tests that the file decrypts. If it
                    // throws, the catch logs NG and nothing is copied. The method waits until
                    // temp.xml can be opened exclusively before deleting it.
                    WaitUntilFileIsAccessible(driveLetter + @":\temp.xml");
                    File.Delete(driveLetter + @":\temp.xml");
                    Verbose("CheckRemovableDrive: Successfully decrypted setting.bin");

                    // Copy setting.bin

                    Verbose("CheckRemovableDrive: Copying setting.bin: Source=" + driveLetter + @":\" + targetFile);
                    Verbose("CheckRemovableDrive: Destination=" + UnoSvc.InstallDirectory + targetFile);

                    // Overwrites the installed copy of the same file name.
                    File.Copy(driveLetter + @":\" + targetFile, UnoSvc.InstallDirectory + targetFile, true);
                    Verbose("CheckRemovableDrive: Copied setting.bin file from USB key");
                    AddEventLog2("Imported setting.bin from USB Key", EventLogEntryType.Information);

                    CommonUtils.AppendText(strLogPath, DateTime.Now + ", " + Environment.MachineName +
                        ", OK" + Environment.NewLine, Encoding.UTF8);

                    // The success sound plays only after the copy and the OK log line.
                    PlaySound(UNOSvc.Properties.Resources._03);
                }
                catch (Exception e)
                {
                    Verbose("CheckRemovableDrive: Failed to copy :" + e.Message);
                    CommonUtils.AppendText(strLogPath, DateTime.Now + ", " + Environment.MachineName +
                        ", NG" + Environment.NewLine, Encoding.UTF8);
                }
            }
            #endregion

            #region USB Eject block
            // USBメモリを抜きっぱなしにする
            if (UnoSvc.EjectUsbStorage)
            {
                // Ejection runs after both the unlock check and the import, so the drive is read
                // before it is ejected.
                EjectUsbDrives();
            }
            #endregion

        }

        /// <summary>
        /// Sends the alert through the HTTP gateway. It requires an Internet connection and blocks
        /// until the gateway responds. Location is reported as Unknown when both coordinates
        /// truncate to 0. For example, a latitude of 0.4 and a longitude of -0.7 both become 0.
        /// </summary>
        private static void SendSms(UNOCommon.UnoActionsType action, UNOCommon.ActionFactor factor)
        {
            Verbose("SendSms: Sending SMS via cloud server.");

            if (!CommonUtils.IsInternetConnected(false, String.Empty,0))
            {
                Verbose("SendSms: No internet connection");
                return;
            }


            string message = "[CalnoRex UNO Alert]" + Environment.NewLine;

            switch (action)
            {
                case UNOCommon.UnoActionsType.Shutdown:
                    message += "System has shut down" + Environment.NewLine;
                    break;
                case UNOCommon.UnoActionsType.Lock:
                    message += "System has locked" + Environment.NewLine;
                    break;
            }
            message += "Host: " + Environment.MachineName + Environment.NewLine;
            message += "Reason: " + factor.ToString() + Environment.NewLine;
            message += "Location: ";

            // The (int) casts truncate toward zero, so any point within one degree of 0,0 counts
            // as unknown.
            if ((int)UnoSvc.LastLoc.Latitude == 0 && (int)UnoSvc.LastLoc.Longitude == 0)
            {
                message += "Unknown";
            }
            else
            {
                message += "http://maps.google.com/maps?q=" + UnoSvc.LastLoc.Latitude + "," + UnoSvc.LastLoc.Longitude;
            }

            string sendMessage = HttpUtility.UrlEncode(message);

            Verbose("SendSms: body:" + message);
            Verbose("SendSms: message:" + sendMessage);

            var w = new WebClient
            {
                Proxy = WebRequest.GetSystemWebProxy()
            };

            var queryString = new NameValueCollection
                                  {
                                      {"to", UnoSvc.PhoneNumber},
                                      {"message", message}
                                  };
            w.QueryString = queryString;
            // DownloadData issues a GET with the query string attached and waits for the reply. An
            // exception here goes up to SendMessage's catch.
            w.DownloadData(NotificationServerUrl);
            w.Dispose();
        }

        /// <summary>
        /// Runs SendSMS8.exe with the phone number and the quoted message. Versions below 6.2
        /// return without sending. Action types not listed, such as RemoveWifiProfile or Other,
        /// throw ArgumentOutOfRangeException, which SendMessage catches.
        /// </summary>
        private static void SendSmsDirect(UNOCommon.UnoActionsType action, UNOCommon.ActionFactor factor)
        {
            Verbose("SendSms: Sending SMS directly.");

            // Check OS is windows 8 or later
            var osVersion = Environment.OSVersion.Version;
            var okVersion = new Version("6.2");
            if (osVersion < okVersion)
            {
                return;
            }

            string message = "[CalnoRex UNO Alert]" + Environment.NewLine;

            // Modernize machine name to avoid 15bytes limit
            string machineName = Environment.MachineName;

            // A host name longer than 15 characters is cut to its first 15.
            if (machineName.Length > 15)
            {
                machineName = machineName.Substring(0,15);
            }

            switch (action)
            {
                case UNOCommon.UnoActionsType.Shutdown:
                    message += "System has shut down" + Environment.NewLine;
                    break;
                case UNOCommon.UnoActionsType.Lock:
                    message += "System has locked" + Environment.NewLine;
                    break;
                case UNOCommon.UnoActionsType.Unknown:
                case UNOCommon.UnoActionsType.WindowsLock:
                case UNOCommon.UnoActionsType.Unlock:
                case UNOCommon.UnoActionsType.Erase:
                case UNOCommon.UnoActionsType.Reboot:
                case UNOCommon.UnoActionsType.LaunchApp:
                case UNOCommon.UnoActionsType.Alerm:
                case UNOCommon.UnoActionsType.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("action", action, null);
            }
            message += "Host: " + machineName + Environment.NewLine;
            message += "Reason: " + factor + Environment.NewLine;
            message += "Location: ";

            if ((int)UnoSvc.LastLoc.Latitude == 0 && (int)UnoSvc.LastLoc.Longitude == 0)
            {
                message += "Unknown";
            }
            else
            {
                message += "http://maps.google.com/maps?q=" + UnoSvc.LastLoc.Latitude + "," + UnoSvc.LastLoc.Longitude;
            }
            Verbose("SendSms: body:" + message);

            // RasPhone to Telephone number
            var psi = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = UnoSvc.InstallDirectory + "SendSMS8.exe",
                Arguments = UnoSvc.PhoneNumber + " \"" + message + "\""
            };
            Verbose("SendSms: FileName=" + psi.FileName);
            Verbose("SendSms: Arguments=" + psi.Arguments);

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();
                Verbose("SendSms: Exit Code: " + p.ExitCode);
            }

        }

        /// <summary>
        /// Sends the alert by SMTP, with or without credentials depending on UseSmtpAuth, and with
        /// SSL as configured. The 30000 ms timeout bounds the send to 30 seconds. The coordinates
        /// are always included, even when no fix was ever taken.
        /// </summary>
        private static void SendMailDirect(UNOCommon.UnoActionsType action, UNOCommon.ActionFactor factor)
        {
            if (!CommonUtils.IsNetworkConnected())
            {
                return;
            }

            string message = "CalnoRex UNO Alert" + Environment.NewLine;

            switch (action)
            {
                case UNOCommon.UnoActionsType.Shutdown:
                    message += "System has shut down" + Environment.NewLine;
                    break;
                case UNOCommon.UnoActionsType.Lock:
                    message += "System has locked" + Environment.NewLine;
                    break;
            }
            message += "HostName: " + Environment.MachineName + Environment.NewLine;
            message += "Reason: " + factor + Environment.NewLine;
            message += "Location: http://maps.google.com/maps?q=" + UnoSvc.LastLoc.Latitude + "," + UnoSvc.LastLoc.Longitude;

            SmtpClient mailClient;
            if (UnoSvc.Obj.UseSmtpAuth)
            {
                // SMTP must use authentication

                mailClient = new SmtpClient
                {
                    Host = UnoSvc.Obj.SmtpServer,
                    Port = UnoSvc.Obj.SmtpPort,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Credentials = new NetworkCredential(UnoSvc.Obj.SmtpId, UnoSvc.Obj.SmtpPass),
                    EnableSsl = UnoSvc.Obj.UseSmtpEncryption,
                    Timeout = 30000
                };
            }
            else
            {
                // Anonymous SMTP Server

                mailClient = new SmtpClient()
                {
                    Host = UnoSvc.Obj.SmtpServer,
                    Port = UnoSvc.Obj.SmtpPort,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = UnoSvc.Obj.UseSmtpEncryption,
                    Timeout = 30000
                };
            }

            mailClient.Send(UnoSvc.Obj.SenderAddress, UnoSvc.Obj.ReceiverAddress, "[CalnoRex UNO Alert]", message);
            mailClient.Dispose();

        }

        /// <summary>
        /// Refreshes LastLoc, including its timestamp, when a fix under 1000 metres is available,
        /// then sends SMS through the gateway, SMS directly, and mail, in that order. One try block
        /// covers all three, so a failure in an earlier sender skips the later ones.
        /// </summary>
        public static void SendMessage(UNOCommon.UnoActionsType action, UNOCommon.ActionFactor factor)
        {
            // gets current location
            bool locationStarted = UnoSvc.GeoWatcher.TryStart(false, new System.TimeSpan(0, 0, 0, 1));

            Verbose("SendMessage: " + locationStarted);

            var location = UnoSvc.GeoWatcher.Position.Location;
            // With no fix, the accuracy is NaN, which compares false, so the else branch only logs
            // and LastLoc keeps its earlier values.
            if (location.HorizontalAccuracy < 1000)
            {
                Verbose("SendMessage: Got location. Lat:" + location.Latitude + " Long:" + location.Longitude);

                UnoSvc.LastLoc.TimeStamp = UnoSvc.GeoWatcher.Position.Timestamp.ToLocalTime();
                UnoSvc.LastLoc.Latitude = location.Latitude;
                UnoSvc.LastLoc.Longitude = location.Longitude;
                UnoSvc.LastLoc.Accuracy = location.HorizontalAccuracy;

            }
            else
            {
                Verbose("SendMessage: Couldn't get location. Lat:" + location.Latitude + " Long:" + location.Longitude + " Accuracy:" + location.HorizontalAccuracy);
            }


            try
            {
                // SMS sends "Shut down notice"
                if (UnoSvc.SendSms)
                {
                    SendSms(action, factor);
                }

                if (UnoSvc.SendSmsDirect)
                {
                    SendSmsDirect(action, factor);
                }

                // Mail sends "Shut down notice"
                if (UnoSvc.SendMailDirect)
                {
                    SendMailDirect(action, factor);
                }
            }
            catch (Exception e)
            {
                Verbose("SendMessage: Failed to send : " + e.Message);
            }
        }

        /// <summary>
        /// Marks that the LaunchApp lock action has already run in the current lock episode.
        /// </summary>
        private static bool _extraAppLaunched;
        #endregion

        /// <summary>
        /// Queries WMI Win32_ComputerSystem for UserName. When nobody is logged on, the value is
        /// null and ToString throws NullReferenceException, which sets the result to false. Any
        /// object with a user name sets it to true.
        /// </summary>
        private static bool ExistLogonUser()
        {
            // Check User is existing

            bool result = false;
            var objectSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");

            foreach (var o in objectSearcher.Get())
            {
                try
                {
                    var managementObject = (ManagementObject)o;
                    var userName = managementObject["UserName"].ToString();
                    Verbose("ExistLogonUser: " + userName);
                    result = true;
                    managementObject.Dispose();
                }
                catch (NullReferenceException)
                {
                    result = false;
                    break;
                }
            }

            objectSearcher.Dispose();
            return result;
        }
        #region Verbose
        /// <summary>
        /// Writes one timestamped line to a daily file named DebugLogfile plus yyyyMMdd plus
        /// ".log", encoded in Shift_JIS. It returns at once when verbose mode is off, and any write
        /// failure is swallowed.
        /// </summary>
        public static void Verbose(string message)
        {
            if (!UnoSvc.VerboseMode)
            {
                return;
            }

            var date = DateTime.Today.ToString("yyyyMMdd");

            var log = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss : ") + message + Environment.NewLine;

            // Log to log file

            try
            {
                CommonUtils.AppendText(UnoSvc.DebugLogfile + date + ".log", log, Encoding.GetEncoding("Shift_JIS"));
            }
            catch
            {
                return;
            }
        }
        #endregion

        #region file control

        /// <summary>
        /// Returns the suffix of the first setting_*.bin entry in the install directory. For
        /// example, setting_abc.bin gives "abc". Returns null when there is none.
        /// </summary>
        public static string FindPostfix()
        {
            var list = Directory.GetFileSystemEntries(UnoSvc.InstallDirectory, "setting_*.bin");
            if (list.Length == 0)
            {
                // no file found
                return null;
            }

            // find file, replace unwanted parts
            string founded = Path.GetFileNameWithoutExtension(list[0]);
            return founded.Replace("setting_", String.Empty);
        }

        /// <summary>
        /// Tries an exclusive read-write open. Any exception, not only a sharing violation, is
        /// reported as locked. A successful open is closed at once in the finally block.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            FileStream stream = null;

            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                Verbose("IsFileLocked: File " + path + " is locked.");
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Sleeps 100 ms before each check, so it always waits at least that long. There is no
        /// upper limit on how long it keeps waiting.
        /// </summary>
        public static void WaitUntilFileIsAccessible(string path)
        {
            do
            {
                Thread.Sleep(100);
            } while (IsFileLocked(path));
        }
        #endregion
    }
}
