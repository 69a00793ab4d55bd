/*
 * Builds paths for the configuration and log files inside two fixed subfolders of the machine-wide
 * common application data folder.
 */
using System;
using System.IO;

namespace MFCSAccess.Adapter
{
    internal sealed class Misc
    {
        public static string GetFilePath(string fileName)
        {
            return Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cynevel"),
                "SimApi"), fileName);
        }

        public static string GetLogFilePath(string name)
        {
            // For example, the name "Lab" gives MFCSAccessSimApiLab.log in that folder.
            return GetFilePath(String.Format("MFCSAccessSimApi{0}.log", name));
        }
    }
}
