// Stand-in for the HID lock tool that UNOSvc starts (TdLock.exe /lock, TdLock.exe /unlock): instead of
// locking keyboard and mouse it records "locked" or "unlocked" in hidlock_state.txt beside it.
using System;
using System.IO;

namespace TdLock
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string state;
            switch (args.Length == 1 ? args[0] : null)
            {
                case "/lock":
                    state = "locked";
                    break;
                case "/unlock":
                    state = "unlocked";
                    break;
                default:
                    Console.Error.WriteLine("usage: TdLock.exe /lock|/unlock");
                    return 1;
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hidlock_state.txt"), state);
            return 0;
        }
    }
}
