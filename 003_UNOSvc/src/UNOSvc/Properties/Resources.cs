using System.IO;

namespace UNOSvc.Properties
{
    /// <summary>
    /// The sounds embedded in UNOSvc.exe from the Resources folder.
    /// </summary>
    internal static class Resources
    {
        internal static UnmanagedMemoryStream _01
        {
            get { return Sound("_01.wav"); }
        }

        internal static UnmanagedMemoryStream _03
        {
            get { return Sound("_03.wav"); }
        }

        internal static UnmanagedMemoryStream Seikai01
        {
            get { return Sound("Seikai01.wav"); }
        }

        internal static UnmanagedMemoryStream Huseikai01
        {
            get { return Sound("Huseikai01.wav"); }
        }

        internal static UnmanagedMemoryStream Alarm10sec
        {
            get { return Sound("Alarm10sec.wav"); }
        }

        private static UnmanagedMemoryStream Sound(string fileName)
        {
            return (UnmanagedMemoryStream)typeof(Resources).Assembly.GetManifestResourceStream("UNOSvc.Resources." + fileName);
        }
    }
}
