/*
 * Declares three internal enums with explicitly numbered members for a lock state, action types
 * and action factors.
 */
namespace UNOCommon
{
    internal enum HidLockstate
    {
        Unlocked = 0,
        Locked = 1,
        /// <summary>
        /// Unknown is 2 here, so a default HidLockstate, whose value is 0, reads as Unlocked rather
        /// than Unknown.
        /// </summary>
        Unknown = 2
    }

    internal enum UnoActionsType
    {
        /// <summary>
        /// Zero maps to Unknown, so an unset value is distinct from None, which is 9.
        /// </summary>
        Unknown = 0,
        WindowsLock = 1,
        Lock = 2,
        Unlock = 3,
        Shutdown = 4,
        Erase = 5,
        Reboot = 6,
        LaunchApp = 7,
        Alerm = 8,
        None=9,
        RemoveWifiProfile = 10,
        Other = 11
    }

    internal enum ActionFactor
    {
        Unknown = 0,
        AC = 1,
        Bluetooth = 2,
        DefaultGateway = 3,
        SSID = 4,
        Location = 5,
        Timer = 6,
        ComUnlock = 7,
        ComLock = 8,
        ComErase = 9,
        UsbKey = 10,
        Recover = 11,
        Password = 12,
        NFC = 13,
        IllegalConf = 14,
        RemovedConf = 15,
        LostConnection = 16,
        RenamedConf = 17,
        SdCard = 18,
        QRCode = 19,
        OemPolicyMax = 20,
        RemoteCommand = 21,
        CustomPolicy = 22,
        Timeout = 23,
        OffHour = 24
    }
}
