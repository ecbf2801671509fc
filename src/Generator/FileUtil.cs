using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelsaLia.Generator
{
    public static class FileUtil
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// The processes that hold the file open, found through their open file handles
        /// (/proc/&lt;id&gt;/fd); none where the system does not list them.
        /// </summary>
        public static List<Process> WhoIsLocking(string path)
        {
            List<Process> result = new List<Process>();
            if (!Directory.Exists("/proc"))
            {
                return result;
            }
            string fullPath = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            byte[] buffer = new byte[4096];
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    foreach (string handle in Directory.GetFiles(Path.Combine("/proc", process.Id.ToString(), "fd")))
                    {
                        int length = readlink(handle, buffer, buffer.Length);
                        if (length > 0 && Encoding.UTF8.GetString(buffer, 0, length) == fullPath)
                        {
                            result.Add(process);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Another user's process does not show its handles.
                }
            }
            return result;
        }
    }
}
