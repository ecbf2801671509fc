/*
 * Checks how team sync logs are composed on a fresh copy of the TeamDesk example marked as kept
 * under git. Each user's Sync.<name>.xml holds a Controllers section and an Application section of
 * change entries. These are merged by time into the shared Controllers.Log.xml and
 * Application.Log.xml. Field and Title build entries, UserLog writes a user's file and Values
 * reads results back by XPath. The tests trigger composition through command-line generation,
 * opening the project in the main window, SyncClient.DoRefresh and a separate process. The
 * constructor resets the static context and the XmlBuilder caches so each test starts from the
 * unmodified example.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Data;
using VelsaLia.Designer;
using VelsaLia.Generator;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// Team sync logs on a copy of the example kept under source control: the users' Sync.*.xml
    /// files, the shared Controllers.Log.xml and Application.Log.xml.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Folder of this test's copy of the example project.
        /// </summary>
        private readonly string _project;

        public SyncTests()
        {
            // Clears static state that an earlier test may have left, because generation and the
            // designer read it.
            ProjectContext.Current = null;
            XmlBuilder.ClearCache();
            XmlBuilder.Clear();
            _project = Installed.Example("Web Site Factory", "TeamDesk");
            // Edit replaces text and does not check whether it found it, so the attribute must
            // appear exactly as shown for the project to become git-controlled.
            Edit("DataAquarium.Project.xml", "sourceControl=\"\"", "sourceControl=\"git\"");
        }

        private void Edit(string file, string text, string replacement)
        {
            string path = Path.Combine(_project, file);
            // Replaces every occurrence in the whole file; if the text is absent, the file is
            // rewritten unchanged.
            File.WriteAllText(path, File.ReadAllText(path).Replace(text, replacement));
        }

        private static string Field(string time, string name)
        {
            // An Insert entry at the given time that adds a String field with the given name to
            // the fields of the Customers controller; the template field carries the data-aquarium
            // namespace.
            return string.Format("<c y=\"Insert\" t=\"{0}\"><s p=\"/a:dataControllerCollection/a:dataController[@name=$Controller]/a:fields\"><v n=\"Controller\" v=\"Customers\"/></s>" +
                "<d><f p=\"@name\" v=\"{1}\"/></d><t><field xmlns=\"urn:schemas-velsalia-com:data-aquarium\" name=\"\" type=\"String\"/></t></c>", time, name);
        }

        private static string Title(string time, string title)
        {
            // An Update entry at the given time that sets the title of the Home page.
            return string.Format("<c y=\"Update\" t=\"{0}\"><s p=\"/app:application/app:pages/app:page[@name=$v0]\"><v n=\"v0\" v=\"Home\"/></s><d><f p=\"@title\" v=\"{1}\"/></d></c>", time, title);
        }

        private void UserLog(string user, string controllers, string application)
        {
            // Writes the user's file with both sections; passing an empty string leaves a section
            // empty.
            File.WriteAllText(Path.Combine(_project, "Sync." + user + ".xml"), string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><logs><log type=\"Controllers\">{0}</log><log type=\"Application\">{1}</log></logs>", controllers, application));
        }

        private string[] Values(string file, string xpath)
        {
            XPathNavigator navigator = new XPathDocument(Path.Combine(_project, file)).CreateNavigator();
            XmlNamespaceManager nm = new XmlNamespaceManager(navigator.NameTable);
            // Prefix l is bound to the log namespace, c to controllers and a to the application
            // documents; values come back in document order.
            nm.AddNamespace("l", XmlBuilder.DefaultNamespace);
            nm.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            nm.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            return navigator.Select(xpath, nm).Cast<XPathNavigator>().Select(n => n.Value).ToArray();
        }

        [Fact]
        public void GenerationComposesTheUsersLogsInTimeOrderBeforeTheDesignerDocumentsLoad()
        {
            // The documents ask for their merge with the logs to be cached.
            Edit("Controllers.xml", "<dataControllerCollection ", "<dataControllerCollection snapshot=\"false\" ");
            Edit("Application.xml", "<application ", "<application snapshot=\"false\" ");
            // Ann's second entry has fractional seconds, which must compare as 11:00Z.
            UserLog("pc-1-ann", Field("2024-05-01T10:00:00Z", "Phone") + Field("2024-05-01T11:00:00.0000000Z", "Email"), Title("2024-05-01T12:00:00Z", "Welcome"));
            // Bob's 12:30+02:00 is 10:30Z, which falls between Ann's 10:00Z and 11:00Z entries;
            // his title at 09:00Z precedes Ann's 12:00Z.
            UserLog("pc-2-bob", Field("2024-05-01T12:30:00+02:00", "Fax"), Title("2024-05-01T09:00:00Z", "Start"));

            Assert.Equal(0, CommandLineGenerationTests.Main(out string output, "/projectId:Web Site Factory", "/projectName:TeamDesk"));
            // Checks that the log was composed before the designer loaded Controllers.xml.
            Assert.True(output.IndexOf("Finished building Controllers.Log.xml") < output.IndexOf("document path=\"Controllers.xml\""));
            // The entries are ordered by UTC time across users, not grouped by file.
            Assert.Equal(new[] { "Phone", "Fax", "Email" }, Values("Controllers.Log.xml", "/l:log/l:c/l:d/l:f/@v"));
            Assert.Equal(new[] { "Start", "Welcome" }, Values("Application.Log.xml", "/l:log/l:c/l:d/l:f/@v"));
            string log = File.ReadAllText(Path.Combine(_project, "Controllers.Log.xml"));
            // The a prefix is declared once in the whole log, and no entry repeats a namespace
            // declaration.
            Assert.Single(Regex.Matches(log, "xmlns:a="));
            Assert.DoesNotMatch("<c [^>]*xmlns", log);

            string[] fields = Values("Controllers.Cache.xml", "//c:dataController[@name='Customers']/c:fields/c:field/@name");
            // The cached controller ends with the three fields in log order.
            Assert.Equal(new[] { "Phone", "Fax", "Email" }, fields.Skip(fields.Length - 3));
            // Both updates target the same title, and the later one, Welcome at 12:00Z, wins.
            Assert.Equal(new[] { "Welcome" }, Values("Application.Cache.xml", "//a:page[@name='Home']/@title"));
        }

        /// <summary>
        /// Takes note of the progress form's message while the main window's loop is idle, and
        /// holds the composing back until the message has been seen.
        /// </summary>
        private class ProgressObserver : TraceListener
        {
            /// <summary>
            /// The distinct progress texts in the order they were first seen.
            /// </summary>
            public readonly List<string> Shown = new List<string>();
            private readonly ManualResetEvent _seen = new ManualResetEvent(false);

            public void Idle(object sender, EventArgs e)
            {
                DownloadProgressForm form = DownloadProgressForm.Current;
                // Takes the first label of the visible progress form, or null when no form is
                // showing.
                string text = form != null && form.Visible ? form.Controls.OfType<Label>().First().Text : null;
                if (text != null && !Shown.Contains(text))
                    Shown.Add(text);
                if (text == "Composing log.")
                    _seen.Set();
            }

            /// <summary>
            /// TraceListener requires this override; only whole lines are watched.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                // Holds the thread that traces this line, for up to 10 seconds, until the idle
                // handler has seen the composing message, so the form stays up long enough to be
                // observed; after the timeout the work goes on.
                if (message.StartsWith("Processing Sync."))
                    _seen.WaitOne(10000);
            }
        }

        [Fact]
        public void OpeningInTheMainWindowWritesTheUsersLogEditsAppendToItAndRefreshComposesTheSharedOne()
        {
            ProjectBuilder.BuildMode = false;
            // The shared log already holds one entry, Phone, with the data-aquarium namespace
            // declared under the a prefix.
            File.WriteAllText(Path.Combine(_project, "Controllers.Log.xml"), string.Format("<log xmlns=\"{0}\" xmlns:a=\"urn:schemas-velsalia-com:data-aquarium\">{1}</log>",
                XmlBuilder.DefaultNamespace, Field("2024-05-01T10:00:00Z", "Phone")));
            // A rooted path, so the later Path.Combine with the project folder in Values returns
            // it unchanged.
            string mine = Path.Combine(_project, SyncClient.GetLogFileName());
            ProgressObserver observer = new ProgressObserver();
            string[] composed = null, edited = null;
            Ui.Run(() =>
            {
                ProjectContext context = ProjectContext.Current = new ProjectContext();
                context.MainForm.Show();
                // Both hooks are added before the project opens, so the progress of that opening
                // is also watched.
                Application.Idle += observer.Idle;
                Trace.Listeners.Add(observer);
                try
                {
                    context.OpenProject("Web Site Factory", "TeamDesk");
                    composed = File.ReadAllLines(mine);
                    ActionArgs args = new ActionArgs { CommandName = "Insert", Values = new[] { new FieldValue("Controller", "Customers"), new FieldValue("Name", "Fax") } };
                    Assert.Empty(((IDataController)new DesignerController()).Execute("Fields", "grid1", args).Errors);
                    // Phone came from the shared log when the project was opened, and Fax is
                    // appended by the edit.
                    edited = Values(mine, "/logs/log[@type='Controllers']/c/d/f/@v");
                    SyncClient.Refresh("Web Site Factory", "TeamDesk");
                    // The progress form is gone once Refresh returns.
                    Assert.Null(DownloadProgressForm.Current);
                }
                finally
                {
                    // Removing the hooks and the context in finally stops a failing test from
                    // affecting the tests that run after it.
                    Trace.Listeners.Remove(observer);
                    Application.Idle -= observer.Idle;
                    context.MainForm.Close();
                    ProjectContext.Current = null;
                }
            });
            // The shared entries lose the namespace that reading them added; the missing
            // Application.Log.xml gives an empty section.
            string text = string.Concat(composed);
            Assert.Contains("<log type=\"Controllers\"><c y=\"Insert\" t=\"2024-05-01T10:00:00Z\"><s ", text);
            Assert.Contains("<log type=\"Application\" />", text);
            Assert.Equal(new[] { "Phone", "Fax" }, edited);
            // Refresh composed the user's two entries into the shared log.
            Assert.Equal(new[] { "Phone", "Fax" }, Values("Controllers.Log.xml", "/l:log/l:c/l:d/l:f/@v"));
            // No Application entries exist, so Refresh writes no Application.Log.xml.
            Assert.False(File.Exists(Path.Combine(_project, "Application.Log.xml")));
            Assert.Contains("Composing log.", observer.Shown);
        }

        [Fact]
        public void EntriesOfOneTimeKeepTheirFileOrder()
        {
            ProjectBuilder.BuildMode = true;
            // Constructed only for what its constructor sets up; the instance is discarded.
            new ProjectBuilder("Web Site Factory", "TeamDesk");
            string[] names = Enumerable.Range(1, 12).Select(i => "F" + i).ToArray();
            UserLog("pc-1-ann", string.Concat(names.Select(name => Field("2024-05-01T10:00:00Z", name))), string.Empty);
            // 11:00+02:00 is 09:00Z, an hour before Ann's twelve entries.
            UserLog("pc-2-bob", Field("2024-05-01T11:00:00+02:00", "Early"), string.Empty);
            SyncClient.DoRefresh(null);
            // Early sorts first, and the twelve entries with equal times stay in the order they
            // have in Ann's file.
            Assert.Equal(new[] { "Early" }.Concat(names), Values("Controllers.Log.xml", "/l:log/l:c/l:d/l:f/@v"));
        }

        [Fact]
        public void AnUnreadableUsersLogLeavesTheSharedLogs()
        {
            ProjectBuilder.BuildMode = true;
            new ProjectBuilder("Web Site Factory", "TeamDesk");
            string[] shared = { Path.Combine(_project, "Controllers.Log.xml"), Path.Combine(_project, "Application.Log.xml") };
            foreach (string file in shared)
                File.WriteAllText(file, "<log xmlns=\"urn:schemas-velsalia-com:xml-builder\"/>");
            UserLog("pc-1-ann", Field("2024-05-01T10:00:00Z", "Phone"), string.Empty);
            // Truncated XML that cannot be parsed, next to Ann's readable log.
            File.WriteAllText(Path.Combine(_project, "Sync.pc-2-bob.xml"), "<logs><log type=\"Controllers\">");
            SyncClient.DoRefresh(null);
            // Both shared logs stay byte for byte as written, so Ann's readable entries are not
            // composed either.
            Assert.All(shared, file => Assert.Equal("<log xmlns=\"urn:schemas-velsalia-com:xml-builder\"/>", File.ReadAllText(file)));
        }

        [Fact]
        public void AProjectInAFolderNamedControllersKeepsItsApplicationRevisionInItsSection()
        {
            string project = Installed.Example("Web Site Factory", "ControllersDesk");
            string file = Path.Combine(project, "DataAquarium.Project.xml");
            File.WriteAllText(file, File.ReadAllText(file).Replace("sourceControl=\"\"", "sourceControl=\"git\""));
            new ProjectBuilder("Web Site Factory", "ControllersDesk");
            // Each FieldValue here gives a name, an old value and a new value, so the title
            // changes from Home to Start.
            ActionArgs args = new ActionArgs { CommandName = "Update", Values = new[] { new FieldValue("Name", "Home", "Home"), new FieldValue("Title", "Home", "Start") } };
            Assert.Empty(((IDataController)new DesignerController()).Execute("Pages", "grid1", args).Errors);
            // The page edit is logged under Application even though the project folder name
            // contains Controllers.
            Assert.Equal(new[] { "Start" }, Values(Path.Combine(project, SyncClient.GetLogFileName()), "/logs/log[@type='Application']/c/d/f/@v"));
        }

        [Fact]
        public void TheUsersLogIsNamedWithWordsAndDashesOnly()
        {
            // Runs the composing in a separate csharp process so that it sees the USER value set
            // below; the escaped quotes reach that process as plain quotes around the variable
            // name.
            ProcessStartInfo start = new ProcessStartInfo("csharp", string.Format("-r:\"{0}\" -e \"{1}\"", typeof(SyncClient).Assembly.Location,
                "VelsaLia.Designer.SyncClient.ComposeRevisionFromLogs(System.Environment.GetEnvironmentVariable(\\\"PROJECT\\\"));"));
            start.UseShellExecute = false;
            // A user name with a dot and a space, which the file name shows as dashes.
            start.EnvironmentVariables["USER"] = "j.doe 1";
            start.EnvironmentVariables["PROJECT"] = _project;
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(60000));
            // Exactly one Sync file exists, and its name ends in -j-doe-1.
            Assert.Matches(@"^Sync\.[\w-]+-j-doe-1\.xml$", Path.GetFileName(Directory.GetFiles(_project, "Sync.*").Single()));
        }
    }
}
