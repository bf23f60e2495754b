using System;
using System.Diagnostics;

namespace TrebuchetCore
{
    /// <summary>
    /// Shows files and folders to the user in the desktop's own programs.
    /// </summary>
    internal class Lurker
    {
        public static readonly Lurker lurker = new Lurker();

        /// <summary>
        /// Open the file or folder for the user: through the shell on Windows, else through xdg-open,
        /// because Mono's shell-execute can't open a folder.
        /// </summary>
        public void FileOpened(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start(path);
            else
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false });
        }
    }
}
