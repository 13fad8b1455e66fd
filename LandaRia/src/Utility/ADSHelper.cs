using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LandaRia.Utility
{
    /// <summary>
    /// Reads text from a file's alternate data stream. FileStream will not open a path with a
    /// stream name after a colon, so the handle comes from the native CreateFile call and is then
    /// wrapped in a FileStream.
    /// </summary>
    class ADSHelper
    {
        [DllImport("kernel32", SetLastError=true)]
        static extern SafeFileHandle CreateFile(
            string filename, //Path to the file
            uint desiredAccess, //accesss parameter 
            uint shareMode, 	// share mode 
            IntPtr attributes, 	// security descriptor 
            uint creationDisposition, 	// how to create 
            uint flagsAndAttributes, 	// file attributes 
            IntPtr templateFile 	// handle to template file 
        ) ;

        // GENERIC_WRITE indicates you want write access
        const uint GENERIC_WRITE = 0x40000000;
        const uint GENERIC_READ = 0x80000000;

        // The FILE_SHARE_READ and FILE_SHARE_WRITE constants indicate that you 
        // don't need exclusive access to the file.
        const uint FILE_SHARE_READ = 0x00000001; 
        const uint FILE_SHARE_WRITE = 0x00000002;

        // The CREATE_NEW constant indicates
        // that the function should fail if the file already exists 
        const uint CREATE_NEW = 1;

        // The CREATE_ALWAYS constant indicates that the function should overwrite
        // the file if it exists
        const uint CREATE_ALWAYS = 2;

        // OPEN_EXISTING indicates that the function should fail
        // if the file does not exist
        const uint OPEN_EXISTING = 3;

        // OPEN_ALWAYS indicates that the function should create the file if
        // it doesn't exist.
        const uint OPEN_ALWAYS = 4;

        // CloseHandle closes the file handle
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(uint hFile);

        /// <summary>
        /// Returns the whole stream as text, or null when the stream cannot be opened or read. An
        /// existing but empty stream gives an empty string, not null.
        /// </summary>
        public static string GetADS(string filename)
        {
            // Open the filename name in read mode
            SafeFileHandle h = CreateFile(filename, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            // Make sure the handle isn't bad
            if (!h.IsInvalid)
            {
                // Read the whole stream
                try
                {
                    string logs = "";
                    FileStream fs = new FileStream(h, FileAccess.Read);
                    StreamReader sr = new StreamReader(fs);
                    logs = sr.ReadToEnd();
                    return logs;
                }
                catch (Exception) 
                {
                }
                finally
                {
                    h.Close();
                }

            }
            return null;
        }

        /// <summary>
        /// Returns the last line that is not empty, so trailing blank lines are skipped. For
        /// example "a\nb\n\n" yields "b". Returns null when the stream cannot be opened or holds
        /// only empty lines.
        /// </summary>
        public static string GetADSLastLine(string filename)
        {
            string lastLine = null;
            // Open the filename name in read mode
            SafeFileHandle h = CreateFile(filename, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            // Make sure the handle isn't bad
            if (!h.IsInvalid)
            {
                // Read the stream up to its last non-empty line
                try
                {
                    string logs = "";

                    FileStream fs = new FileStream(h, FileAccess.Read);
                    StreamReader sr = new StreamReader(fs);
                    while (!sr.EndOfStream)
                    {
                        logs = sr.ReadLine();
                        // Only zero-length lines are skipped; a line of spaces still counts as the
                        // last line.
                        if (logs != "")
                        {
                            lastLine = logs;
                        }
                    }
                    return lastLine;
                }
                catch (Exception)
                {
                }
                finally
                {
                    h.Close();
                }
            }
            // If reading fails partway, the last non-empty line read before the failure is
            // returned.
            return lastLine;
        }
    }
}
