/*
 * Registers the generated project's web site with IIS Express in the user's
 * applicationhost.config, runs iisexpress processes for it and opens a preview of the running
 * site. Start(name, path, port, framework, auth) first sets the authentication scheme, then adds
 * or updates the site entry, probes the port, and starts a server process only when nothing
 * answers. Launched processes are kept in _instances by site name, so a repeated start reuses a
 * live process and Shutdown kills only those. StartPreview either waits for the site and opens a
 * browser, or builds JSON start arguments for a client ("W7" through a launch file, "W10" through
 * a URI, "Installed" through a window or desktop shortcut). ClearPreview stamps a start time and
 * sends a wait message with an estimate; the next UMA StartPreview records the elapsed time per
 * port, and later estimates average those times.
 */
using VelsaLia.UI;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Generator
{
    public class IISExpress
    {
        /// <summary>
        /// Cached executable path; an empty value makes ServerFileName search the disk again on its
        /// next read.
        /// </summary>
        private static string _severFileName;

        private static string _configFileName;

        /// <summary>
        /// True once iisexpress.exe was found; otherwise the cache is cleared so the next check
        /// searches again.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                bool enabled = !string.IsNullOrEmpty(ServerFileName);
                if (!enabled)
                {
                    _severFileName = null;
                }
                return enabled;
            }
        }

        /// <summary>
        /// Tells whether the per-user applicationhost.config under Documents exists; without it,
        /// Start falls back to launching the server with no site argument.
        /// </summary>
        public static bool Configurable
        {
            get
            {
                return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress\\config\\applicationhost.config"));
            }
        }

        public static string ServerFileName
        {
            get
            {
                // Searches the 32-bit Program Files folder first, then Program Files, and stores
                // an empty string when neither holds the executable.
                if (string.IsNullOrEmpty(_severFileName))
                {
                    string str = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "IIS Express\\iisexpress.exe");
                    if (!File.Exists(str))
                    {
                        str = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IIS Express\\iisexpress.exe");
                        if (!File.Exists(str))
                        {
                            str = string.Empty;
                        }
                    }
                    _severFileName = str;
                }
                return _severFileName;
            }
        }

        public static string ConfigFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_configFileName))
                {
                    _configFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress\\config\\applicationhost.config");
                }
                return _configFileName;
            }
        }

        /// <summary>
        /// Per-port list of elapsed milliseconds between ClearPreview and the next UMA
        /// StartPreview, averaged into the "estimate" value.
        /// </summary>
        private static SortedDictionary<string, List<double>> _generateTimes = new SortedDictionary<string, List<double>>();

        /// <summary>
        /// Site name to process id of the iisexpress started for it; the empty name stands for a
        /// launch with no /site argument.
        /// </summary>
        private static SortedDictionary<string, int> _instances = new SortedDictionary<string, int>();

        /// <summary>
        /// Set by ClearPreview, read and cleared by the UMA branch of StartPreview.
        /// </summary>
        private static DateTime? _startGenerateTime;

        /// <summary>
        /// Process id of the UMA-W7 client window, -1 when none is known.
        /// </summary>
        private static int _umaW7PID = -1;

        public static void Start()
        {
            Start(string.Empty);
        }

        public static void Start(string name)
        {
            string arguments = string.Empty;
            // Quotes are stripped so the name cannot end the quoted argument, e.g. My"Site gives
            // /site:"MySite".
            if (!string.IsNullOrEmpty(name))
            {
                arguments = string.Format("/site:\"{0}\"", name.Replace("\"", string.Empty));
            }
            int processId;
            Process[] processesByName = Process.GetProcessesByName("iisexpress");
            // A tracked id counts only if a running iisexpress process still has it; a stale entry
            // is removed so the Add below does not throw on a duplicate key.
            if (_instances.TryGetValue(name, out processId))
            {
                for (int i = 0; i < processesByName.Length; i++)
                {
                    if (processesByName[i].Id == processId)
                    {
                        return;
                    }
                }
                _instances.Remove(name);
            }
            // CreateNoWindow takes effect only with UseShellExecute off, so the server runs
            // without a console window.
            Process process = Process.Start(new ProcessStartInfo(ServerFileName)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = arguments
            });
            _instances.Add(name, process.Id);
        }

        /// <summary>
        /// Kills only iisexpress processes whose ids are tracked, ignoring any that fail to die;
        /// _instances keeps the ids, and Start drops stale ones later.
        /// </summary>
        public static void Shutdown()
        {
            Process[] processesByName = Process.GetProcessesByName("iisexpress");
            for (int i = 0; i < (int)processesByName.Length; i++)
            {
                Process process = processesByName[i];
                foreach (int value in _instances.Values)
                {
                    if (process.Id == value)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        public static void Start(IISExpressStartInfo startInfo, bool showPreview = true)
        {
            // The authentication setting is a string; only the exact text "true" turns Windows
            // authentication on.
            IISExpress.Start(startInfo.Name, startInfo.Path, startInfo.Port, startInfo.Framework, startInfo.WindowsAuthentication == true.ToString().ToLower());
            if (showPreview)
            {
                IISExpress.StartPreview(startInfo);
            }
        }

        public static void StartPreview(IISExpressStartInfo startInfo)
        {
            string preview = startInfo.Preview;
            // An empty or "Browser" preview opens the site in a browser; "UMA" hands start
            // arguments to a client; any other value acts only for the "Installed" client.
            if (string.IsNullOrEmpty(preview) || preview == "Browser")
            {
                string url = string.Format("http://localhost:{0}/{1}", startInfo.Port, startInfo.RelativePath);
                WebClient webClient = new WebClient();
                // Polls up to ten times, 100 ms apart, so the browser normally opens after the
                // server answers; after ten failures it opens anyway.
                int attempts = 10;
                while (attempts-- > 0)
                {
                    try
                    {
                        webClient.DownloadString(url);
                        // Success ends the loop on the next condition check.
                        attempts = 0;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
                // Mono's shell execute hands a URL to no program: there the desktop's opener takes it.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") : new ProcessStartInfo(url));
            }
            else if (preview == "UMA")
            {
                // E.g. ClearPreview at 0 ms and this call at 4200 ms add 4200 to the list for this
                // port.
                if (IISExpress._startGenerateTime.HasValue)
                {
                    List<double> nums = null;
                    if (!IISExpress._generateTimes.TryGetValue(startInfo.Port, out nums))
                    {
                        nums = new List<double>();
                        IISExpress._generateTimes.Add(startInfo.Port, nums);
                    }
                    nums.Add((DateTime.Now - IISExpress._startGenerateTime.Value).TotalMilliseconds);
                    IISExpress._startGenerateTime = null;
                }
                JObject startArgs = IISExpress.GetStartArgs(startInfo);
                // Any client other than W7 and W10 gets nothing in UMA mode.
                if (startInfo.Client == "W7")
                {
                    IISExpress.StartPreviewW7(startArgs);
                    return;
                }
                if (startInfo.Client == "W10")
                {
                    Process.Start(string.Concat("cloudontime:start?", HttpUtility.UrlEncode(startArgs.ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]))));
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (startInfo.Client == "Installed")
                {
                    IISExpress.StartInstalledApp(IISExpress.GetStartArgs(startInfo));
                }
                return;
            }
        }

        /// <summary>
        /// Focuses a running window of the project's app, else launches its desktop shortcut; only
        /// when neither happens does it open the "url" argument, if there is one.
        /// </summary>
        public static void StartInstalledApp(JObject args)
        {
            try
            {
                string projectDisplayName = ProjectContext.Current.ProjectDisplayName;
                // Shortcuts from the user's desktop come before those from the all-users desktop,
                // so a user shortcut wins when both match.
                IEnumerable<FileInfo> files = (new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))).GetFiles().Concat<FileInfo>((new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory))).GetFiles()).Distinct<FileInfo>();
                string settingsFileName = Path.Combine(ProjectBuilder.ProjectPath, "app\\touch-settings.json");
                if (!File.Exists(settingsFileName))
                {
                    settingsFileName = Path.Combine(ProjectBuilder.ProjectPath, "WebSite\\touch-settings.json");
                }
                if (File.Exists(settingsFileName))
                {
                    // The manifest name in touch-settings.json, looked up in the app folder first,
                    // then WebSite, replaces the display name; a missing token yields an empty
                    // string and leaves the name as it was.
                    string manifestName = Convert.ToString(JObject.Parse(File.ReadAllText(settingsFileName)).SelectToken("client.manifest.name"));
                    if (!string.IsNullOrEmpty(manifestName))
                    {
                        projectDisplayName = manifestName;
                    }
                }
                Process[] processes = Process.GetProcesses();
                for (int i = 0; i < (int)processes.Length; i++)
                {
                    Process process = processes[i];
                    // E.g. the name "Sales" matches a window titled "Sales - Home".
                    if (process.MainWindowTitle.StartsWith(string.Concat(projectDisplayName, " - ")))
                    {
                        Program.SetForegroundWindow(process.MainWindowHandle);
                        return;
                    }
                }
                foreach (FileInfo file in files)
                {
                    // The shortcut must be named exactly "<name>.lnk", compared ignoring case.
                    if (!file.Name.Equals(string.Concat(projectDisplayName, ".lnk"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    Process.Start(file.FullName);
                    return;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "VelsaLia", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            // Reached when no window or shortcut matched, or after an error was shown. A build's
            // start (ClearPreview) has no address to open.
            if (args["url"] != null)
            {
                Process.Start((string)args["url"]);
            }
        }

        /// <summary>
        /// Only the UMA preview gets a wait message; the estimate is -1 when this port has no
        /// recorded times.
        /// </summary>
        public static void ClearPreview(IISExpressStartInfo startInfo)
        {
            if (startInfo.Preview == "UMA")
            {
                IISExpress._startGenerateTime = new DateTime?(DateTime.Now);
                List<double> nums = null;
                double estimate = -1;
                if (IISExpress._generateTimes.TryGetValue(startInfo.Port, out nums) && nums.Count > 0)
                {
                    // Keeps the first ten recorded durations; e.g. [3000, 5000] gives an estimate
                    // of 4000.
                    if (nums.Count > 10)
                    {
                        nums.RemoveRange(10, nums.Count - 10);
                    }
                    estimate = nums.Average();
                }
                JObject jObjects = new JObject();
                jObjects["wait"] = new JValue(true);
                jObjects["estimate"] = new JValue(estimate);
                if (startInfo.Client == "Installed")
                {
                    // The wait message has no "url", so the installed app is only focused or
                    // launched.
                    IISExpress.StartInstalledApp(jObjects);
                    return;
                }
                if (startInfo.Client == "W7")
                {
                    IISExpress.StartPreviewW7(jObjects);
                    return;
                }
                if (startInfo.Client == "W10")
                {
                    Process.Start(string.Concat("cloudontime:start?", HttpUtility.UrlEncode(jObjects.ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]))));
                }
            }
        }

        /// <summary>
        /// Reuses the remembered UMA-W7 process, else any running UMA-W7, else starts one pointing
        /// at the launch file; then writes the start arguments into that file and brings the window
        /// forward.
        /// </summary>
        private static void StartPreviewW7(JObject startArgs)
        {
            string launchFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Code OnTime", "uma-launch.json");
            string clientFileName = "C:\\Program Files (x86)\\Code OnTime LLC\\Cloud On Time for Windows\\UMA-W7.exe";
            string debugFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source\\repos\\cot\\UMA-Windows\\UMA-W7\\bin\\x86\\Debug\\UMA-W7.exe");
            // In development mode a local debug build of the client is used when it exists.
            if (ProjectBuilder.DevelopmentMode && File.Exists(debugFileName))
            {
                clientFileName = debugFileName;
            }
            Process item = null;
            try
            {
                if (IISExpress._umaW7PID != -1)
                {
                    try
                    {
                        // A process that has exited makes GetProcessById throw, which resets the
                        // remembered id.
                        item = Process.GetProcessById(IISExpress._umaW7PID);
                    }
                    catch (Exception)
                    {
                        IISExpress._umaW7PID = -1;
                    }
                }
                // Skipped when the remembered process is still alive; starting a client also needs
                // its executable on disk.
                if (IISExpress._umaW7PID == -1 && File.Exists(clientFileName))
                {
                    Process[] processes = Process.GetProcessesByName("UMA-W7");
                    int num = 0;
                    while (num < (int)processes.Length)
                    {
                        Process process = processes[num];
                        if (process.Id == IISExpress._umaW7PID)
                        {
                            num++;
                        }
                        else
                        {
                            item = process;
                            break;
                        }
                    }
                    if (item == null)
                    {
                        item = Process.Start(clientFileName, string.Concat("start:\"", launchFileName, "\""));
                    }
                    // Process.Start can return null, so the id is stored only for a real process.
                    if (item != null)
                    {
                        IISExpress._umaW7PID = item.Id;
                    }
                }
                if (item != null)
                {
                    string directoryName = Path.GetDirectoryName(launchFileName);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    // The arguments are written on every call, also when the client was already
                    // running.
                    File.WriteAllText(launchFileName, startArgs.ToString());
                    Program.SetForegroundWindow(item.MainWindowHandle);
                }
            }
            catch (Exception exception1)
            {
                // Failures go to the trace output only; the caller gets no error.
                Trace.WriteLine("Error starting UMA-W7: " + exception1.Message);
            }
        }

        private static JObject GetStartArgs(IISExpressStartInfo startInfo)
        {
            JObject jObjects = new JObject();
            jObjects["url"] = new JValue(string.Concat("http://localhost:", startInfo.Port));
            jObjects["name"] = new JValue(startInfo.Name);
            if (ProjectBuilder.Current.IsUnlimited)
            {
                jObjects["chromium"] = new JValue(true);
            }
            if (!string.IsNullOrEmpty(startInfo.RelativePath))
            {
                jObjects["start"] = new JValue(string.Concat(startInfo.RelativePath.Replace("-", ""), ".html"));
            }
            return jObjects;
        }

        /// <summary>
        /// Builds an error message listing each process FileUtil.WhoIsLocking reports, one per line
        /// as "name (window title)", the title only when it has one.
        /// </summary>
        public static string WhoIsLocking(string fileName)
        {
            List<Process> processes = FileUtil.WhoIsLocking(fileName);
            StringBuilder stringBuilder = new StringBuilder("Error starting IIS Express.");
            if (processes.Count > 0)
            {
                stringBuilder.AppendLine(" The following processes are locking the file:");
                foreach (Process process in processes)
                {
                    stringBuilder.Append(process.ProcessName);
                    if (!string.IsNullOrEmpty(process.MainWindowTitle))
                    {
                        stringBuilder.AppendFormat(" ({0})", process.MainWindowTitle);
                    }
                    stringBuilder.AppendLine();
                }
            }
            return stringBuilder.ToString();
        }

        public static void Start(string name, string path, string port, string framework, bool windowsAuthentication)
        {
            XPathNavigator xPathNavigator = null;
            XPathNavigator sites = null;
            // Nothing happens when iisexpress.exe cannot be found.
            if (!IISExpress.Enabled)
            {
                return;
            }
            if (!IISExpress.Configurable)
            {
                IISExpress.Start();
            }
            // Up to ten tries, one second apart, so a briefly locked config file does not fail the
            // start; the last failure shows who holds the file and rethrows.
            int attempts = 10;
            while (attempts > 0)
            {
                try
                {
                    // The scheme is written before the configuration is loaded, so the document
                    // saved below already holds the authentication change and does not undo it.
                    IISExpress.EnableWindowsAuthentication(windowsAuthentication);
                    xPathNavigator = IISExpress.LoadConfiguration();
                    sites = xPathNavigator.SelectSingleNode("system.applicationHost/sites");
                    attempts = 0;
                }
                catch (Exception exception)
                {
                    if (--attempts <= 0)
                    {
                        MessageBox.Show(string.Concat(exception.Message, "\n", IISExpress.WhoIsLocking(IISExpress.ConfigFileName)));
                        throw exception;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            if (sites == null)
            {
                return;
            }
            // Finds the site by name ignoring case (the last match wins) and the highest numeric
            // id; non-numeric ids are skipped, so ids 1, 2, 5 give a new site id 6.
            XPathNodeIterator xPathNodeIterator = sites.Select("site");
            XPathNavigator site = null;
            int highestId = 0;
            while (xPathNodeIterator.MoveNext())
            {
                if (xPathNodeIterator.Current.GetAttribute("name", string.Empty).Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    site = xPathNodeIterator.Current.Clone();
                }
                int id = highestId;
                if (!int.TryParse(xPathNodeIterator.Current.GetAttribute("id", string.Empty), out id) || id <= highestId)
                {
                    continue;
                }
                highestId = id;
            }
            // E.g. port 8080 gives "*:8080:localhost"; framework "3.5" selects the CLR 2 pool,
            // every other value the CLR 4 pool.
            string bindingInformation = string.Format("*:{0}:localhost", port);
            string applicationPool = (framework != "3.5" ? "Clr4IntegratedAppPool" : "Clr2IntegratedAppPool");
            if (site == null)
            {
                // The new site is written as an XML fragment into memory and appended under sites;
                // CloseOutput is false so the stream stays readable after the writer closes.
                MemoryStream memoryStream = new MemoryStream();
                XmlWriterSettings xmlWriterSetting = new XmlWriterSettings()
                {
                    ConformanceLevel = ConformanceLevel.Fragment,
                    CloseOutput = false
                };
                XmlWriter xmlWriter = XmlWriter.Create(memoryStream, xmlWriterSetting);
                xmlWriter.WriteStartElement("site");
                xmlWriter.WriteAttributeString("name", name);
                xmlWriter.WriteAttributeString("id", (highestId + 1).ToString());
                xmlWriter.WriteStartElement("application");
                xmlWriter.WriteAttributeString("path", "/");
                xmlWriter.WriteStartElement("virtualDirectory");
                xmlWriter.WriteAttributeString("path", "/");
                xmlWriter.WriteAttributeString("physicalPath", path);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("bindings");
                xmlWriter.WriteStartElement("binding");
                xmlWriter.WriteAttributeString("protocol", "http");
                xmlWriter.WriteAttributeString("bindingInformation", bindingInformation);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("applicationDefaults");
                xmlWriter.WriteAttributeString("applicationPool", applicationPool);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                memoryStream.Position = 0;
                StreamReader streamReader = new StreamReader(memoryStream);
                sites.AppendChild(streamReader.ReadToEnd());
                streamReader.Close();
                try
                {
                    // OuterXml of the /configuration element is the whole file; a failed write is
                    // reported with the locking processes and not rethrown.
                    File.WriteAllText(IISExpress.ConfigFileName, xPathNavigator.OuterXml);
                }
                catch (Exception exception1)
                {
                    MessageBox.Show(string.Concat(exception1.Message, "\n", IISExpress.WhoIsLocking(IISExpress.ConfigFileName)));
                }
            }
            else
            {
                // Only attributes already present are updated; the file is rewritten only when one
                // of them changed.
                bool changed = false;
                XPathNavigator physicalPathAttribute = site.SelectSingleNode("application/virtualDirectory/@physicalPath");
                if (physicalPathAttribute != null && physicalPathAttribute.Value != path)
                {
                    physicalPathAttribute.SetValue(path);
                    changed = true;
                }
                XPathNavigator bindingAttribute = site.SelectSingleNode("bindings/binding/@bindingInformation");
                if (bindingAttribute != null && bindingAttribute.Value != bindingInformation)
                {
                    bindingAttribute.SetValue(bindingInformation);
                    changed = true;
                }
                XPathNavigator poolAttribute = site.SelectSingleNode("applicationDefaults/@applicationPool");
                if (poolAttribute != null && poolAttribute.Value != applicationPool)
                {
                    poolAttribute.SetValue(applicationPool);
                    changed = true;
                }
                if (changed)
                {
                    try
                    {
                        File.WriteAllText(IISExpress.ConfigFileName, xPathNavigator.OuterXml);
                    }
                    catch (Exception exception2)
                    {
                        MessageBox.Show(string.Concat(exception2.Message, "\n", IISExpress.WhoIsLocking(IISExpress.ConfigFileName)));
                    }
                }
            }
            // A response on the port means a server is already serving it; any failure starts
            // iisexpress for the named site.
            try
            {
                (new WebClient()).DownloadString(string.Format("http://localhost:{0}", port));
            }
            catch (Exception)
            {
                IISExpress.Start(name);
            }
        }

        /// <summary>
        /// Returns null when the file is missing; the text is read in full first, so the file is
        /// not held open while parsing.
        /// </summary>
        public static XPathNavigator LoadConfiguration()
        {
            if (!File.Exists(IISExpress.ConfigFileName))
            {
                return null;
            }
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(new StringReader(File.ReadAllText(IISExpress.ConfigFileName)));
            return xmlDocument.CreateNavigator().SelectSingleNode("/configuration");
        }

        /// <summary>
        /// Leaves exactly the chosen scheme on: any other *Authentication element with
        /// enabled="true" is set to "false", and the chosen one is set to "true" if it reads
        /// "false". E.g. enable=true turns anonymousAuthentication off and windowsAuthentication
        /// on. Missing or other values are left alone, the file is written only on change, and
        /// errors reach the caller.
        /// </summary>
        public static void EnableWindowsAuthentication(bool enable)
        {
            if (!IISExpress.Enabled)
            {
                return;
            }
            string scheme = (enable ? "windowsAuthentication" : "anonymousAuthentication");
            bool changed = false;
            XPathNavigator xPathNavigator = IISExpress.LoadConfiguration();
            if (xPathNavigator == null)
            {
                return;
            }
            XPathNodeIterator xPathNodeIterator = xPathNavigator.Select("system.webServer/security/authentication/*[contains(name(), 'Authentication')]");
            while (xPathNodeIterator.MoveNext())
            {
                if (xPathNodeIterator.Current.Name != scheme && xPathNodeIterator.Current.GetAttribute("enabled", string.Empty) == "true")
                {
                    xPathNodeIterator.Current.SelectSingleNode("@enabled").SetValue("false");
                    changed = true;
                }
                else if (xPathNodeIterator.Current.Name != scheme || xPathNodeIterator.Current.GetAttribute("enabled", string.Empty) != "false")
                {
                    continue;
                }
                else
                {
                    xPathNodeIterator.Current.SelectSingleNode("@enabled").SetValue("true");
                    changed = true;
                }
            }
            if (changed)
            {
                File.WriteAllText(IISExpress.ConfigFileName, xPathNavigator.OuterXml);
            }
        }
    }
}
