// Stands in for the WMI classes the program queries (win32_process, win32_NetworkConnection),
// answered from this machine under Linux: the process list from /proc, network file systems
// from /proc/mounts (Linux has no mapped drive letters).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class Win32Classes
    {
        private static readonly string[] NetworkFileSystems =
            { "nfs", "nfs4", "cifs", "smb3", "smbfs", "ncpfs", "ceph", "glusterfs", "fuse.glusterfs", "fuse.sshfs", "davfs", "fuse.davfs2" };

        /// <summary>
        /// Only win32_process and win32_networkconnection are answered here; any other class throws
        /// ArgumentException, where WMI reports an invalid class with a ManagementException.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_process":
                    return Processes();
                case "win32_networkconnection":
                    return NetworkConnections();
            }
            throw new ArgumentException("Invalid class: " + className);
        }

        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            var list = new List<Dictionary<string, object>>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out uint pid))
                    continue;
                string[] argv;
                try
                {
                    // Each argument ends with a NUL.
                    string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    argv = cmdline.Length == 0 ? new string[0] : cmdline.Substring(0, cmdline.Length - 1).Split('\0');
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                string executable = ReadLink(Path.Combine(dir, "exe"));
                string name = null;
                // A program hosted by Mono shows as its own assembly, as a .NET program shows under Windows.
                if (executable != null && Path.GetFileName(executable).StartsWith("mono"))
                {
                    int i = Array.FindIndex(argv, 1, a => !a.StartsWith("-") && Regex.IsMatch(a, @"\.(exe|dll)$", RegexOptions.IgnoreCase));
                    if (i > 0)
                    {
                        string cwd = ReadLink(Path.Combine(dir, "cwd"));
                        executable = Path.IsPathRooted(argv[i]) || cwd == null ? argv[i] : Path.GetFullPath(Path.Combine(cwd, argv[i]));
                        argv = new[] { executable }.Concat(argv.Skip(i + 1)).ToArray();
                    }
                }
                string commandLine = null;
                if (argv.Length > 0)
                {
                    // Quoted as a Windows program is started: the file always, an argument with spaces.
                    var sb = new StringBuilder("\"" + argv[0] + "\"");
                    foreach (string a in argv.Skip(1))
                        sb.Append(' ').Append(a.Length == 0 || a.Any(char.IsWhiteSpace) ? "\"" + a.Replace("\"", "\\\"") + "\"" : a);
                    commandLine = sb.ToString();
                    name = Path.GetFileName(argv[0]);
                }
                if (name == null)
                {
                    try { name = File.ReadAllText(Path.Combine(dir, "comm")).Trim(); }
                    catch (IOException) { continue; }
                }
                // Each row has only these four properties, unlike WMI's Win32_Process, which has
                // many more; selecting any other property gives null from this searcher.
                list.Add(Row("ProcessId", pid, "Name", name, "CommandLine", commandLine, "ExecutablePath", executable));
            }
            return list;
        }

        private static IEnumerable<Dictionary<string, object>> NetworkConnections()
        {
            var list = new List<Dictionary<string, object>>();
            foreach (string line in File.ReadAllLines("/proc/mounts"))
            {
                string[] f = line.Split(' ');
                if (f.Length > 2 && NetworkFileSystems.Contains(f[2]))
                    list.Add(Row("LocalName", Unescape(f[1]), "RemoteName", Unescape(f[0])));
            }
            return list;
        }

        // /proc/mounts writes a space, tab, newline or backslash as \ and three octal digits.
        private static string Unescape(string s)
        {
            return Regex.Replace(s, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
        }

        private static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2)
                row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int n = readlink(path, buffer, buffer.Length);
            return n <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, n);
        }
    }
}
