using UNOCommon;

namespace UNOSvc
{
    internal static class UnoActionsTypeExt
    {
        internal static string DisplayName(this UnoActionsType actionType)
        {
            string[] displayNames = {
                "Unknown",
                "Lock Screen",
                "HID Lock",
                "HID Unlock",
                "System Shutdown",
                "Erase Data",
                "System Reboot",
                "Launch Application",
                "Alarm",
                "None",
                "Remove Wi-Fi Profile",
                "Other"
            };

            // The enum value indexes the array directly, so labels must follow enum order; values
            // outside zero to eleven throw IndexOutOfRangeException.
            return displayNames[(int)actionType];
        }
    }
}
