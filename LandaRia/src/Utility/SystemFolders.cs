/*
 * Resolves Windows special folder paths from CSIDL numbers through shell32, without creating
 * folders that don't exist.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LandaRia.Utility
{
    public class SystemFolders
    {
        [DllImport("shell32.dll")]
        private static extern Boolean SHGetSpecialFolderPath(
            IntPtr hwndOwner,
            [Out] StringBuilder lpszPath,
            int nFolder,
            Boolean fCreate);

        public static string GetDirectory(int nFolder)
        {
            // The return value of SHGetSpecialFolderPath is not checked, so a failed lookup gives
            // whatever text the buffer holds instead of an error.
            StringBuilder pathName = new StringBuilder(1024);
            SHGetSpecialFolderPath(IntPtr.Zero, pathName, nFolder, false);
            return pathName.ToString();
        }

        /// <summary>
        /// These CSIDL values are passed as nFolder, for example GetDirectory(CSIDL_MYMUSIC).
        /// </summary>
        public const int CSIDL_MYMUSIC = 13;
        public const int CSIDL_MYVIDEO = 14;
        public const int CSIDL_MYPICTURES = 39;
        public const int CSIDL_COMMON_MUSIC = 53;
        public const int CSIDL_COMMON_PICTURES = 54;
        public const int CSIDL_COMMON_VIDEO = 55;
        public const int CSIDL_PROGRAM_FILES = 38;
        public const int CSIDL_APPDATA = 26;
    }
}
