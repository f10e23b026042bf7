// Stand-in for Windows' OS version: Win32NT, with the version written in winver.txt of the working folder.
using System.IO;

namespace System
{
    static class Environment
    {
        public static OperatingSystem OSVersion
        {
            get { return new OperatingSystem(PlatformID.Win32NT, Version.Parse(File.ReadAllText("winver.txt").Trim())); }
        }
    }
}
