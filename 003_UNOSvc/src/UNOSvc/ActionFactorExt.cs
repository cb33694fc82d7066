using UNOCommon;

namespace UNOSvc
{
    internal static class ActionFactorExt
    {
        internal static string DisplayName(this ActionFactor actionFactor)
        {
            // The array is rebuilt on every call; an enum member added without a matching label
            // shifts or breaks lookups.
            string[] displayNames = {
                "Unknown",
                "AC Adapter",
                "Bluetooth Connection",
                "Default Gateway Address",
                "SSID",
                "Location",
                "Timer",
                "Unlock Command",
                "Lock Command",
                "Erase Command",
                "USB Key",
                "Recovered Condition",
                "Wrong Logon Password",
                "NFC",
                "Illegal format on setting.bin",
                "setting.bin is removed",
                "Lost Network Connection",
                "setting.bin is renamed",
                "SD Card",
                "QR Code",
                "OEM Policy Max",
                "Remote Command",
                "Custom Policy",
                "Other",
                "Off Hour"
            };

            // The cast value is used directly as the array index, so list order must match the
            // enum's underlying values; a value outside zero to twenty-four throws
            // IndexOutOfRangeException rather than falling back to Unknown.
            return displayNames[(int)actionFactor];
        }
    }
}
