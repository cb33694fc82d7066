// Stand-ins for the BIOS makers' lock interfaces (Fujitsu's Bspf and Panasonic's PanaBios): a lock
// request is recorded as a line in bios_lock.txt beside the program instead of being sent to the BIOS.
using System;
using System.IO;

public static class Bspf
{
    public static void ExecuteLock(string password)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bios_lock.txt"),
            DateTime.Now + " Bspf lock" + Environment.NewLine);
    }
}

public static class PanaBios
{
    public static void ExecuteLock()
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bios_lock.txt"),
            DateTime.Now + " PanaBios lock" + Environment.NewLine);
    }
}
