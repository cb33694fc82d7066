/*
 * Drives UnoSvc and UnoSvcUtils on Mono against real side effects. These are the UNO key under
 * HKLM, files in UnoSvc.InstallDirectory, a local event log folder, a loopback SMTP server and the
 * default audio endpoint. The tests share UnoSvc's static fields and these files, so parallel runs
 * are disabled for the assembly, and the constructor resets everything before each test.
 * setting.bin is encrypted by the openssl command line, so the service's decryption is tested
 * against an external encryptor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using UNOCommon;
using UNOSvc;
using Windows.Devices.Sms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UnoSvcTests : IDisposable
    {
        /// <summary>
        /// The service is expected to write LockStatus and ForceUnlock values under this HKLM path.
        /// </summary>
        private const string UnoKey = @"SOFTWARE\CalnoRex\UNO";
        private static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "unosvc-eventlog");
        private readonly UnoSvc _service = new UnoSvc();

        public UnoSvcTests()
        {
            // The value local:<folder> makes Mono write EventLog entries as files under that
            // folder, which EventLogText reads back. It is set before any entry is written.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            if (Directory.Exists(EventLogFolder))
                Directory.Delete(EventLogFolder, true);
            // Passing false lets the reset run when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(UnoKey, false);
            // Deleting hidlock_state.txt makes HidLockState fail unless a lock or unlock ran
            // during the current test.
            foreach (var file in new[] { "setting.bin", "hidlock_state.txt", SmsDevice.OutboxPath })
                File.Delete(Path.Combine(UnoSvc.InstallDirectory, file));
            // These static fields outlive each test instance, so they are reset to an empty
            // setting and the unlocked state.
            UnoSvc.Obj = new SettingInfo();
            UnoSvc.CurrentLockState = HidLockstate.Unlocked;
            UnoSvc.LockConfig = UnoSvc.ForceUnlock = false;
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(UnoSvc.InstallDirectory, "setting.bin"));
        }

        /// <summary>Makes setting.bin the README's way, with openssl.</summary>
        private static void WriteSetting(string properties)
        {
            var xml = Path.GetTempFileName();
            File.WriteAllText(xml, "<SettingInfo>" + properties + "</SettingInfo>");
            // The service must decrypt this file with the same password, or the valid-setting test
            // would see a lock instead of an unlock.
            Openssl(xml, Path.Combine(UnoSvc.InstallDirectory, "setting.bin"), "<SETTING_PASSWORD>");
            File.Delete(xml);
        }

        private static void Openssl(string input, string output, string password)
        {
            // With UseShellExecute off, openssl is started directly with AES-256-CBC and PBKDF2,
            // and the password is passed on its command line.
            using (var p = Process.Start(new ProcessStartInfo("openssl",
                       "enc -aes-256-cbc -pbkdf2 -in " + input + " -out " + output + " -pass pass:" + password)
                   { UseShellExecute = false }))
            {
                // Waiting for openssl to exit ensures the output file is complete before the
                // caller uses it.
                p.WaitForExit();
            }
        }

        private static string HidLockState()
        {
            return File.ReadAllText(Path.Combine(UnoSvc.InstallDirectory, "hidlock_state.txt"));
        }

        private static int LockStatus()
        {
            // The cast expects a DWORD value, and OpenSubKey returns null if the service never
            // created the key.
            return (int)Registry.LocalMachine.OpenSubKey(UnoKey).GetValue("LockStatus");
        }

        private static string EventLogText()
        {
            var text = new StringBuilder();
            // Every entry file of the Application log is concatenated, so Contains finds a message
            // whatever its order.
            foreach (var file in Directory.GetFiles(Path.Combine(EventLogFolder, "Application")))
                text.Append(File.ReadAllText(file));
            return text.ToString();
        }

        [Fact]
        public void MissingSettingFileLocksAndValidOneUnlocks()
        {
            // With no setting.bin, the cycle treats the configuration as illegal. It sets
            // LockConfig, runs the lock tool, writes LockStatus 1 and logs that factor.
            _service.Cycle();
            Assert.True(UnoSvc.LockConfig);
            Assert.Equal("locked", HidLockState());
            Assert.Equal(1, LockStatus());
            Assert.Contains("Action : HID Lock / Factor : Illegal format on setting.bin", EventLogText());

            // A setting holding only LockType 1 counts as valid, so the next cycle clears
            // LockConfig and undoes each effect under the Recovered Condition factor.
            WriteSetting("<LockType>1</LockType>");
            _service.Cycle();
            Assert.False(UnoSvc.LockConfig);
            Assert.Equal("unlocked", HidLockState());
            Assert.Equal(0, LockStatus());
            Assert.Contains("Action : HID Unlock / Factor : Recovered Condition", EventLogText());
        }

        [Fact]
        public void LockSendsSmsThroughSendSMS8AndMailThroughSmtp()
        {
            // Port 0 lets the system pick a free port, which is then written into the setting as
            // SmtpPort.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string mail = null;
            // The fake server runs on its own thread so it can answer while Cycle runs on the test
            // thread.
            var smtp = new Thread(() => mail = ReceiveOneMail(listener));
            smtp.Start();

            WriteSetting("<LockType>1</LockType><PhoneNumber>090-1234-5678</PhoneNumber><SendSmsDirect>true</SendSmsDirect>" +
                         "<SendMailDirect>true</SendMailDirect><SmtpServer>127.0.0.1</SmtpServer>" +
                         "<SmtpPort>" + ((IPEndPoint)listener.LocalEndpoint).Port + "</SmtpPort>" +
                         "<SenderAddress>uno@localhost</SenderAddress><ReceiverAddress>admin@localhost</ReceiverAddress>");
            // The first cycle loads direct SMS and mail settings. After the file is deleted, the
            // second cycle locks with factor IllegalConf and must still reach the phone and server
            // loaded by the first.
            _service.Cycle();
            File.Delete(Path.Combine(UnoSvc.InstallDirectory, "setting.bin"));
            _service.Cycle();
            // The 10-second limit keeps a missing mail from hanging the test. In that case mail
            // stays null and the later check fails.
            smtp.Join(10000);
            listener.Stop();

            var sms = File.ReadAllText(SmsDevice.OutboxPath);
            Assert.StartsWith("To: +819012345678", sms);
            Assert.Contains("System has locked", sms);
            Assert.Contains("Subject: [CalnoRex UNO Alert]", mail);
            Assert.Contains("Reason: IllegalConf", mail);
        }

        /// <summary>
        /// Serves one SMTP connection. It greets with 220, answers each command with 250, and after
        /// DATA sends 354 and collects lines up to a lone dot. It stops at end of stream or QUIT,
        /// and returns only the DATA text, which holds the headers and body.
        /// </summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                var mail = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                {
                    if (!line.StartsWith("DATA"))
                    {
                        writer.WriteLine("250 OK");
                        continue;
                    }
                    writer.WriteLine("354 End data with .");
                    while ((line = reader.ReadLine()) != ".")
                        mail.AppendLine(line);
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 Bye");
                return mail.ToString();
            }
        }

        /// <summary>
        /// Drive Q: as Mono sees the paths "Q:\" and "Q:\unlock.txt": a folder and a file of those names in
        /// the current folder. FileStream turns "\" into "/", so the file is written, then renamed.
        /// </summary>
        private static void PutUnlockTxt(string key)
        {
            // Deleting a missing file does not throw, while Move fails if the target exists, hence
            // the delete before the move.
            File.WriteAllText("unlock.tmp", key);
            File.Delete(@"Q:\unlock.txt");
            File.Move("unlock.tmp", @"Q:\unlock.txt");
        }

        [Fact]
        public void UnlockTxtOnDriveUnlocksOnlyWithTheKey()
        {
            var folder = Environment.CurrentDirectory;
            // The Q:\ folder and file are created under the temp folder, and the original current
            // folder is restored in finally.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.CreateDirectory(@"Q:\");
            // The lock is applied first so the unlock can be observed. UnoHidLock needs the
            // HidLock type, and UnlockKey is the text that unlock.txt must match.
            UnoSvc.Obj = new SettingInfo { LockType = (int)SettingInfo.Lock.HidLock, UnlockKey = "secret" };
            UnoSvcUtils.UnoHidLock(ActionFactor.Unknown);
            try
            {
                PutUnlockTxt("wrong");
                // A wrong key leaves the lock in place and ForceUnlock false.
                UnoSvcUtils.CheckRemovableDrive('Q', ActionFactor.UsbKey);
                Assert.Equal("locked", HidLockState());
                Assert.False(UnoSvc.ForceUnlock);

                PutUnlockTxt("secret");
                // The matching key runs the unlock tool, sets ForceUnlock and stores it as 1 in
                // the registry.
                UnoSvcUtils.CheckRemovableDrive('Q', ActionFactor.UsbKey);
                Assert.Equal("unlocked", HidLockState());
                Assert.True(UnoSvc.ForceUnlock);
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(UnoKey).GetValue("ForceUnlock"));
            }
            finally
            {
                File.Delete(@"Q:\unlock.txt");
                // A non-recursive delete works here only because the file was removed first.
                Directory.Delete(@"Q:\");
                Environment.CurrentDirectory = folder;
            }
        }

        [Fact]
        public void AlarmLockSoundsUntilTheConditionClears()
        {
            // Needs a default render device. Unmuting the endpoint is the visible sign that the
            // alarm started.
            var volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
            // Muting first means an unmuted endpoint can only come from the alarm.
            volume.Mute = true;
            UnoSvc.Obj = new SettingInfo { LockType = (int)SettingInfo.Lock.Alarm };
            try
            {
                UnoSvc.LockAc = true;
                UnoSvcUtils.UnoActions();
                Assert.False(volume.Mute);

                // With LockAc cleared, the next UnoActions call stops the alarm, and the endpoint
                // shows as muted again.
                UnoSvc.LockAc = false;
                UnoSvcUtils.UnoActions();
                Assert.True(volume.Mute);
            }
            finally
            {
                UnoSvc.LockAc = false;
                // Stopping the alarm in finally keeps a failed assertion from leaving it running
                // into later tests.
                UnoSvcUtils.StopAlarm();
            }
        }

        [Fact]
        public void LockGoesOnPastAFailedMailToAnExtraAppThatWritesMuch()
        {
            // Opening and closing a listener yields a port that nothing listens on, so the SMTP
            // connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var marker = Path.Combine(Path.GetTempPath(), "extra_app_done");
            File.Delete(marker);
            // The shell that ComSpec names: this one writes 1 MB, more than a pipe holds, then the marker.
            var shell = Path.Combine(Path.GetTempPath(), "comspec.sh");
            // The marker is created only after all 1,000,000 bytes have been taken from the
            // script's output.
            File.WriteAllText(shell, "#!/bin/sh\nhead -c 1000000 /dev/zero\ntouch " + marker + "\n");
            Process.Start("chmod", "+x " + shell).WaitForExit();
            // ComSpec points at the script, so a start through the command shell runs it.
            Environment.SetEnvironmentVariable("ComSpec", shell);
            UnoSvc.Obj = new SettingInfo
            {
                LockType = (int)SettingInfo.Lock.HidLock, SendMailDirect = true, SmtpServer = "127.0.0.1", SmtpPort = closedPort,
                SenderAddress = "uno@localhost", ReceiverAddress = "admin@localhost", UseExtraApp = true, ExtraAppPath = shell
            };
            try
            {
                // Running on a task with a 30-second limit turns a hang, such as a child blocked
                // on unread output, into a failed assertion.
                Assert.True(Task.Run(() => UnoSvcUtils.UnoHidLock(ActionFactor.Unknown)).Wait(30000));
                // The marker shows that the failed mail did not stop the lock from starting the
                // extra app, and that the app ran to its end.
                Assert.True(File.Exists(marker));
            }
            finally
            {
                // ComSpec is cleared so later tests do not see the script.
                Environment.SetEnvironmentVariable("ComSpec", null);
            }
        }

        [Fact]
        public void CleanupLogsDeletesOnlyLocationLogsOverNinetyDaysOld()
        {
            Directory.CreateDirectory(UnoSvc.LogPath);
            // File names use yyyyMMdd dates counted back from today. A file 91 days old must go
            // and one exactly 90 days old must stay, so only files older than 90 days are deleted.
            var old = Path.Combine(UnoSvc.LogPath, "Location_" + DateTime.Today.AddDays(-91).ToString("yyyyMMdd") + ".csv");
            var kept = Path.Combine(UnoSvc.LogPath, "Location_" + DateTime.Today.AddDays(-90).ToString("yyyyMMdd") + ".csv");
            File.WriteAllText(old, "");
            File.WriteAllText(kept, "");

            UnoSvcUtils.CleanupLogs();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            // The kept file is removed by hand because cleanup leaves it.
            File.Delete(kept);
        }

        [Fact]
        public void DecryptFileReadsOpensslFileAndRefusesWrongPassword()
        {
            var plain = Path.GetTempFileName();
            var encrypted = Path.GetTempFileName();
            var decrypted = Path.GetTempFileName();
            // Non-ASCII text makes the byte comparison prove that multi-byte characters survive
            // decryption.
            File.WriteAllText(plain, "<SettingInfo><UnlockKey>ロック解除</UnlockKey></SettingInfo>");
            Openssl(plain, encrypted, "pw");

            Encryption.DecryptFile(encrypted, decrypted, "pw");
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(decrypted));
            // A wrong password must throw CryptographicException or a subtype. With CBC padding, a
            // wrong key almost always fails the padding check.
            Assert.ThrowsAny<CryptographicException>(() => Encryption.DecryptFile(encrypted, decrypted, "other"));
        }

        [Fact]
        public void DisplayNamesOfJoinedEnums()
        {
            // Both enums supply DisplayName text that differs from the member names; for example,
            // Alerm displays as Alarm.
            Assert.Equal("Lock Command", ActionFactor.ComLock.DisplayName());
            Assert.Equal("USB Key", ActionFactor.UsbKey.DisplayName());
            Assert.Equal("HID Lock", UnoActionsType.Lock.DisplayName());
            Assert.Equal("Alarm", UnoActionsType.Alerm.DisplayName());
            Assert.Equal("Off Hour", ActionFactor.OffHour.DisplayName());
        }

        [Fact]
        public void GetActionFactorTakesTheFirstConditionInOrder()
        {
            try
            {
                // Each flag set below adds a higher-priority condition. With none set the result
                // is Unknown, then IllegalConf, Bluetooth, AC and ComLock take over in turn, so
                // each later flag outranks the earlier ones.
                Assert.Equal(ActionFactor.Unknown, UnoSvcUtils.GetActionFactor());
                UnoSvc.LockConfig = true;
                Assert.Equal(ActionFactor.IllegalConf, UnoSvcUtils.GetActionFactor());
                UnoSvc.LockBt = true;
                Assert.Equal(ActionFactor.Bluetooth, UnoSvcUtils.GetActionFactor());
                UnoSvc.LockAc = true;
                Assert.Equal(ActionFactor.AC, UnoSvcUtils.GetActionFactor());
                UnoSvc.ReceivedRemoteLock = true;
                Assert.Equal(ActionFactor.ComLock, UnoSvcUtils.GetActionFactor());
            }
            finally
            {
                // The constructor resets LockConfig but not these three flags, so they are cleared
                // here.
                UnoSvc.LockBt = UnoSvc.LockAc = UnoSvc.ReceivedRemoteLock = false;
            }
        }
    }
}
