/*
 * Keeps the per-user sync logs and the project's shared change logs in step.
 * ComposeLogsFromRevisions reads every Sync.*.xml file in the project folder, orders their entries
 * by UTC timestamp, and rewrites Controllers.Log.xml and Application.Log.xml.
 * ComposeRevisionFromLogs goes the other way and writes the current user's sync file from those
 * two shared logs. Refresh and Init queue this work on the thread pool and then call
 * DownloadProgressForm.Execute. Progress text and the final close reach the form through the main
 * form's Invoke when one exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Xml.XPath;
using System.Web.Caching;
using VelsaLia.Helpers;
using System.Windows.Forms;
using VelsaLia.Designer;
using VelsaLia.Generator;
using System.Linq;
using VelsaLia.UI;

namespace VelsaLia.Designer {
    public class SyncClient {


        public delegate void SyncDelegate();
        public delegate void SyncMessageDelegate(string message);
        public enum SyncMode {
            Update,
            Commit,
            Check
        }

        SyncMode _mode;
        public SyncMode Mode {
            get { return _mode; }
            set { _mode = value; }
        }


        private static object _syncRoot = new object();
        private string _projectID;
        private string _projectName;
        public string Notes { get; set; }

        /// <summary>
        /// Uses ProjectBuilder's location when BuildMode is set, otherwise the current
        /// ProjectContext's, joined with the project name given to the constructor.
        /// </summary>
        string ProjectPath {
            get {
                if (ProjectBuilder.BuildMode) {
                    return Path.Combine(ProjectBuilder.ProjectLocation, _projectName);
                }
                else {
                    return Path.Combine(ProjectContext.Current.ProjectLocation, _projectName);
                }
            }
        }

        #region Progress
        public static void SyncCompleted() {
            if (DownloadProgressForm.Current != null) {
                DownloadProgressForm.Current.Close();
            }
        }

        static void SyncMessage(string message) {
            if (DownloadProgressForm.Current != null) {
                DownloadProgressForm.Current.Progress(message);
            }
        }

        /// <summary>
        /// Marshals the message onto the main form's thread with Invoke when a main form exists, so
        /// thread-pool work can update the progress form. Without a main form, SyncMessage is
        /// called directly on the caller's thread.
        /// </summary>
        public static void ShowMessage(string message) {
            if ((ProjectContext.Current != null) && (ProjectContext.Current.MainForm != null)) {
                ProjectContext.Current.MainForm.Invoke(new SyncMessageDelegate(SyncMessage), message);
            }
            else {
                SyncMessage(message);
            }
        }

        protected static void CloseMessageBox() {
            if ((ProjectContext.Current != null) && (ProjectContext.Current.MainForm != null)) {
                ProjectContext.Current.MainForm.Invoke(new SyncDelegate(SyncCompleted));
            }
            else {
                SyncCompleted();
            }
        }
        #endregion

        /// <summary>
        /// One static value shared by all instances; every read and write goes through _syncRoot so
        /// threads see it consistently.
        /// </summary>
        public static bool Working {
            get {
                bool result = false;
                lock (_syncRoot) {
                    result = _working;
                }
                return result;
            }
            set {
                lock (_syncRoot) {
                    _working = value;
                }
            }
        }

        List<String> controllerLog = new List<String>();
        List<String> applicationLog = new List<string>();
        List<String> currentRevisions = new List<String>();

        public SyncClient() {
            _projectID = ProjectBuilder.ProjectId;
            _projectName = ProjectBuilder.ProjectName;
        }

        public SyncClient(string projectID, string projectName) {
            _projectID = projectID;
            _projectName = projectName;
        }

        static bool _working;

        /// <summary>
        /// Packs the project ID and name into a dictionary because the thread-pool callback takes a
        /// single object. DownloadProgressForm.Execute is called after queuing, and DoRefresh
        /// closes the form when it finishes.
        /// </summary>
        public static void Refresh(string projectID, string projectName) {
            SortedDictionary<string, string> state = new SortedDictionary<string, string>();
            state.Add("ProjectID", projectID);
            state.Add("ProjectName", projectName);
            ThreadPool.QueueUserWorkItem(DoRefresh, state);
            DownloadProgressForm.Execute();
        }

        /// <summary>
        /// A null state builds the client from ProjectBuilder's current project instead of a passed
        /// ID and name.
        /// </summary>
        public static void DoRefresh(object state) {
            SyncClient sync;
            if (state != null) {
                SortedDictionary<string, string> parameters = (SortedDictionary<string, string>)state;
                sync = new SyncClient(parameters["ProjectID"], parameters["ProjectName"]);
            }
            else {
                sync = new SyncClient();
            }
            ShowMessage("Composing log.");
            sync.ComposeLogsFromRevisions();
            CloseMessageBox();
        }

        public static string GetLogFileName() {
            return String.Format("Sync.{0}.xml", GetUserName());
        }

        /// <summary>
        /// Joins machine and user name with a dot, then replaces every non-word character, the dot
        /// included, with a hyphen. HOST1 and user give HOST1-user, so the log file is
        /// Sync.HOST1-user.xml.
        /// </summary>
        public static string GetUserName() {
            return Regex.Replace(String.Format("{0}.{1}", Environment.MachineName, Environment.UserName), @"\W", "-");
        }

        /// <summary>
        /// Orders entries only by their composed key, using string CompareTo on the
        /// timestamp-plus-position text.
        /// </summary>
        static int CompareLog(Tuple<string, string> x, Tuple<string, string> y) {
            return x.Item1.CompareTo(y.Item1);
        }

        /// <summary>
        /// Reads the t attribute. A value without Z that DateTime can parse is converted to
        /// universal time in round-trip O format, so local times from different users sort as text
        /// against UTC ones. Values that contain Z or fail to parse are kept as written.
        /// </summary>
        private string GetTimeStamp(XPathNodeIterator iterator) {
            string ts = iterator.Current.GetAttribute("t", string.Empty);
            DateTime time;
            if (!ts.Contains("Z") && DateTime.TryParse(ts, out time)) {
                ts = time.ToUniversalTime().ToString("O");
            }
            return ts;
        }

        /// <summary>
        /// Matches an opening tag that starts with &lt;c and cuts from the first
        /// whitespace-then-xmlns to the next quote-and-bracket. With $1&gt; the tag keeps its
        /// leading part, so &lt;c:field name="x" xmlns:c="u"&gt; becomes &lt;c:field name="x"&gt;.
        /// Any attributes after that xmlns in the same tag are cut as well.
        /// </summary>
        public static Regex LogNamespaceCleanupRegex = new Regex("(<c(.+?))(\\s+xmlns(.+?)\">)");

        public void ComposeLogsFromRevisions() {
            try {
                List<String> files = new List<string>();
                // Only files whose name starts with sync., in any case, and whose extension is
                // exactly .xml are read; the shared log files don't match that prefix. With none
                // found the method returns and the existing shared logs stay.
                foreach (string file in Directory.GetFiles(ProjectPath)) {
                    if (Path.GetFileName(file).StartsWith("sync.", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(file) == ".xml") {
                        files.Add(file);
                    }
                }

                if (files.Count == 0) {
                    return;
                }

                List<Tuple<string, string>> controllerLog = new List<Tuple<string, string>>();
                List<Tuple<string, string>> applicationLog = new List<Tuple<string, string>>();
                foreach (string file in files) {
                    Trace.WriteLine(String.Format("Processing {0}...", Path.GetFileName(file)));
                    XPathDocument doc = new XPathDocument(file);
                    XPathNavigator xpath = doc.CreateNavigator();
                    // Each file's root is expected to hold log elements typed Controllers and
                    // Application, the layout ComposeRevisionFromLogs writes. Every child entry is
                    // kept as its OuterXml text.
                    if (xpath.MoveToFirstChild()) {
                        XPathNodeIterator controllerEntries = xpath.Select("log[@type='Controllers']/*");
                        XPathNodeIterator applicationEntries = xpath.Select("log[@type='Application']/*");

                        if (controllerEntries != null) {
                            int i = 0;
                            while (controllerEntries.MoveNext()) {
                                // The key appends a space, a category letter and a ten-digit
                                // zero-padded position, so entries sharing a timestamp keep file
                                // order when compared as text: c0000000002 sorts before
                                // c0000000010.
                                controllerLog.Add(Tuple.Create<string, string>(GetTimeStamp(controllerEntries) + String.Format(" c{0:D10}", i++), controllerEntries.Current.OuterXml));
                            }
                        }

                        if (applicationEntries != null) {
                            int j = 0;
                            while (applicationEntries.MoveNext()) {
                                applicationLog.Add(Tuple.Create<string, string>(GetTimeStamp(applicationEntries) + String.Format(" a{0:D10}", j++), applicationEntries.Current.OuterXml));
                            }
                        }
                    }
                }

                // Old shared logs are deleted once every user log is read, so an unreadable one leaves
                // them, and an empty category leaves no file at all.
                string controllerFile = Path.Combine(ProjectPath, "Controllers.Log.xml");
                if (File.Exists(controllerFile))
                    File.Delete(controllerFile);

                string applicationFile = Path.Combine(ProjectPath, "Application.Log.xml");
                if (File.Exists(applicationFile))
                    File.Delete(applicationFile);

                Trace.WriteLine("Creating *.Log.xml files...");
                // Sorting happens after the old files are deleted and before writing, so each
                // shared log lists all users' entries in timestamp order.
                controllerLog.Sort(CompareLog);
                applicationLog.Sort(CompareLog);

                if (controllerLog.Count > 0) {
                    // The root log element is in the xml-builder namespace and declares the
                    // aquarium, a and bo prefixes once. Entries are written raw as their stored
                    // XML text, unchanged.
                    using (FileStream controllerLogStream = File.Create(controllerFile)) {
                        XmlWriter controllerLogWriter = XmlWriter.Create(controllerLogStream);
                        controllerLogWriter.WriteStartDocument();
                        controllerLogWriter.WriteStartElement("log", "urn:schemas-velsalia-com:xml-builder");
                        controllerLogWriter.WriteAttributeString("xmlns", "aquarium", null, "urn:schemas-velsalia-com:data-aquarium");
                        controllerLogWriter.WriteAttributeString("xmlns", "a", null, "urn:schemas-velsalia-com:data-aquarium");
                        controllerLogWriter.WriteAttributeString("xmlns", "bo", null, "urn:schemas-velsalia-com:business-objects");

                        foreach (Tuple<string, string> log in controllerLog) {
                            controllerLogWriter.WriteRaw(log.Item2);
                        }

                        controllerLogWriter.Close();
                        controllerLogStream.Close();
                    }
                }

                if (applicationLog.Count > 0) {
                    // The application log declares app instead of bo, alongside the same aquarium
                    // and a prefixes.
                    using (FileStream appLogStream = File.Create(applicationFile)) {
                        XmlWriter appLogWriter = XmlWriter.Create(appLogStream);
                        appLogWriter.WriteStartDocument();
                        appLogWriter.WriteStartElement("log", "urn:schemas-velsalia-com:xml-builder");
                        appLogWriter.WriteAttributeString("xmlns", "aquarium", null, "urn:schemas-velsalia-com:data-aquarium");
                        appLogWriter.WriteAttributeString("xmlns", "app", null, "urn:schemas-velsalia-com:data-aquarium-application");
                        appLogWriter.WriteAttributeString("xmlns", "a", null, "urn:schemas-velsalia-com:data-aquarium");

                        foreach (Tuple<string, string> log in applicationLog) {
                            appLogWriter.WriteRaw(log.Item2);
                        }

                        appLogWriter.Close();
                        appLogStream.Close();
                    }
                }
                Trace.WriteLine("Finished building Controllers.Log.xml and Application.Log.xml files.");
            }
            catch (Exception ex) {
                // A failure is only reported, to Trace in build mode or in a message box
                // otherwise, and is not rethrown.
                if (ProjectBuilder.BuildMode) {
                    Trace.WriteLine("Error composing revisions from logs: " + ex.Message);
                }
                else {
                    MessageBox.Show("Error composing revisions from logs: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Queues ComposeRevisionFromLogs on the thread pool with the folder as state, then calls
        /// the progress form; DoInit closes it when done.
        /// </summary>
        public static void Init(string projectPath) {
            ThreadPool.QueueUserWorkItem(DoInit, projectPath);
            DownloadProgressForm.Execute("Composing local log...");
        }

        static void DoInit(object projectPath) {
            ComposeRevisionFromLogs((string)projectPath);
            CloseMessageBox();
        }

        /// <summary>
        /// Reads the inner XML of the first log element in each shared log and strips xmlns
        /// declarations from entries with LogNamespaceCleanupRegex. It then writes them into this
        /// user's sync file, which File.Create overwrites. A missing shared log leaves its section
        /// empty.
        /// </summary>
        public static void ComposeRevisionFromLogs(string projectPath) {
            try {
                string controllerFile = System.IO.Path.Combine(projectPath, "Controllers.Log.xml");
                string applicationFile = System.IO.Path.Combine(projectPath, "Application.Log.xml");
                string controllersLog = string.Empty;
                string applicationLog = string.Empty;
                if (File.Exists(controllerFile)) {
                    using (XmlReader reader = XmlReader.Create(controllerFile)) {
                        reader.ReadToFollowing("log");
                        controllersLog = LogNamespaceCleanupRegex.Replace(reader.ReadInnerXml(), "$1>");
                    }
                }
                if (File.Exists(applicationFile)) {
                    using (XmlReader reader = XmlReader.Create(applicationFile)) {
                        reader.ReadToFollowing("log");
                        applicationLog = LogNamespaceCleanupRegex.Replace(reader.ReadInnerXml(), "$1>");
                    }
                }
                using (Stream stream = File.Create(Path.Combine(projectPath, GetLogFileName()))) {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = System.Text.Encoding.UTF8;
                    settings.CloseOutput = false;
                    // Both sections become log elements typed Controllers and Application under a
                    // logs root, the shape ComposeLogsFromRevisions reads back.
                    XmlWriter writer = XmlWriter.Create(stream);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("logs");
                    writer.WriteStartElement("log");
                    writer.WriteAttributeString("type", "Controllers");
                    if (!String.IsNullOrEmpty(controllersLog)) {
                        writer.WriteRaw(controllersLog);
                    }
                    writer.WriteEndElement();
                    writer.WriteStartElement("log");
                    writer.WriteAttributeString("type", "Application");
                    if (!String.IsNullOrEmpty(applicationLog)) {
                        writer.WriteRaw(applicationLog);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement(); // logs
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }
            catch (Exception ex) {
                // Errors are shown in a message box and not rethrown.
                MessageBox.Show("Error composing revision from logs: " + ex.Message);
            }
        }
    }
}
