using System;

namespace UNOCommon
{
    /// <summary>
    /// setting.bin が暗号化して保持する設定。XmlSerializer で読み書きする。
    /// </summary>
    [Serializable]
    public class SettingInfo
    {
        public enum Lock
        {
            None,
            HidLock,
            BiosLock,
            LaunchApp,
            Alarm,
            WindowsLock,
            Shutdown,
            Reboot,
            ShowLockScreen
        }

        public int LockType { get; set; }
        public bool NoUnlock { get; set; }
        public string UnlockKey { get; set; }
        public bool UseQr { get; set; }
        /// <summary>QRコードによる一時解除の長さ（分）</summary>
        public int Interval { get; set; }
        public bool TempUnlockByLogon { get; set; }
        public string LockMessage1 { get; set; }
        public string LockMessage2 { get; set; }
        public bool UseExtraApp { get; set; }
        public string ExtraAppPath { get; set; }
        public string ExtraAppParams { get; set; }
        public bool UseSoundArarm { get; set; }
        public int AlarmType { get; set; }
        public BiosLockType BiosLockType { get; set; }
        public string BspfPassword { get; set; }
        public bool EjectUsbStorage { get; set; }
        public bool VerboseMode { get; set; }

        public string PhoneNumber { get; set; }
        public bool SendSms { get; set; }
        public bool SendSmsDirect { get; set; }
        public bool SendMailDirect { get; set; }
        public bool UseSmtpAuth { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpId { get; set; }
        public string SmtpPass { get; set; }
        public bool UseSmtpEncryption { get; set; }
        public string SenderAddress { get; set; }
        public string ReceiverAddress { get; set; }
    }
}
