using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VelsaLia.Generator;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// The example project generated once from the command line, as Main runs it.
    /// </summary>
    public class GeneratedExample
    {
        public GeneratedExample()
        {
            Project = Installed.Example("Web Site Factory", "OrderDesk");
            string file = Path.Combine(Project, "DataAquarium.Project.xml");
            File.WriteAllText(file, File.ReadAllText(file).Replace("command=\"echo\" arguments=\"Order Desk is generated.\"",
                string.Format("command=\"touch\" arguments=\"'{0}'\"", Path.Combine(Project, "Generated.txt"))));
            ExitCode = CommandLineGenerationTests.Main(out string output, "/projectId:Web Site Factory", "/projectName:OrderDesk", "/objects");
            Output = output;
        }

        public string Project { get; }
        public int ExitCode { get; }
        public string Output { get; }

        public string Text(string path) => File.ReadAllText(Path.Combine(Project, path));
        public bool Exists(string path) => File.Exists(Path.Combine(Project, path)) || Directory.Exists(Path.Combine(Project, path));
    }

    public class CommandLineGenerationTests : IClassFixture<GeneratedExample>
    {
        private const string Ns = "xmlns=\"urn:schemas-velsalia-com:project-script\"";
        private readonly GeneratedExample _example;

        public CommandLineGenerationTests(GeneratedExample example)
        {
            _example = example;
        }

        public static int Main(out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        [Fact]
        public void VariablesAreReadFromTheProjectAndSensitiveOnesMasked()
        {
            Assert.Equal(0, _example.ExitCode);
            Assert.Contains("is equal to \"OrderDesk\"", _example.Output);
            Assert.Contains("Data Source=lo**********;Initial Catalog=Or**********;User ID=desk;Password=Ord**********;", _example.Output);
            Assert.DoesNotContain("OrderDesk2024", _example.Output);
        }

        [Fact]
        public void ConditionsChooseTheirBranchAndExecuteRunsTheCommand()
        {
            Assert.Contains("otherwise\r\n", _example.Output);
            Assert.Contains("is equal to \"cs\"", _example.Output);
            Assert.True(_example.Exists("Generated.txt"));
            Assert.Contains("continue execution of the project script without retracting", _example.Output);
        }

        [Fact]
        public void TranslationWritesOneCultureWithTheLibraryDictionaries()
        {
            // de-DE finds the Library's "de" dictionary; the free trial stops at the first culture.
            Assert.Contains("\"Wird geladen...\"", _example.Text("WebSite/js/app.de-DE.js"));
            Assert.Contains("^Save^Speichern^Save^", _example.Text("WebSite/Resources.de-DE.txt"));
            Assert.Contains("^Welcome^Welcome to Order Desk^Welcome^", _example.Text("WebSite/Default.html.de-DE.txt"));
            Assert.False(_example.Exists("WebSite/Resources.en-US.txt"));
            Assert.Contains("\"name\":\"de-DE\"", _example.Text("WebSite/js/sys/culture/de-DE.js"));
        }

        [Fact]
        public void KeyFallsBackToTheLibraryKeyPair()
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(Installed.LibraryRoot, "_Shared", "key.snk")),
                File.ReadAllBytes(Path.Combine(_example.Project, "WebSite/Bin/OrderDesk.snk")));
        }

        [Fact]
        public void CleanAndDeleteRemoveLegacyUncompressedAndTemporaryFiles()
        {
            Assert.False(_example.Exists("WebSite/Default.tmp"));
            Assert.False(_example.Exists("WebSite/js/site.js"));
            Assert.True(_example.Exists("WebSite/js/site.min.js"));
            Assert.False(_example.Exists("WebSite/Temp"));
            Assert.True(_example.Exists("WebSite/Default.html"));
        }

        [Fact]
        public void DataModelsAreValidatedAndWritten()
        {
            Assert.False(_example.Exists("app/models/Suppliers.model.xml"));
            string orders = _example.Text("app/models/Orders.model.xml");
            Assert.DoesNotContain("Shippers", orders);
            Assert.Contains("foreignKey=\"Customers\"", orders);
            string siteContent = _example.Text("app/models/SiteContent.model.xml");
            Assert.Contains("baseTable=\"SiteContent\" index=\"0\" modified=", siteContent);
            Assert.Contains("fieldName=\"DataContentType\"", siteContent);
        }

        [Fact]
        public void RefreshWithObjectsDeletesTheModelsAndTheirPages()
        {
            string project = Installed.Example("Web Site Factory", "Refreshed");
            Directory.CreateDirectory(Path.Combine(project, "app", "pages"));
            File.WriteAllText(Path.Combine(project, "app", "pages", "Customers.html"), "<html/>");
            Assert.Equal(0, Main(out string output, "/projectId:Web Site Factory", "/projectName:Refreshed", "/objects", "/refresh"));
            ProjectBuilder.BuildModeRefresh = false;
            Assert.False(File.Exists(Path.Combine(project, "app", "models", "Customers.model.xml")));
            Assert.False(File.Exists(Path.Combine(project, "app", "pages", "Customers.html")));
        }

        [Fact]
        public void ObjectsRequestedOnceGetOneModelEach()
        {
            string project = Installed.Example("Web Site Factory", "Unschemed");
            foreach (string name in new[] { "DataModel.xml", "DataAquarium.Metadata.xml" })
                File.WriteAllText(Path.Combine(project, name), File.ReadAllText(Path.Combine(project, name)).Replace(" schema=\"dbo\"", string.Empty));
            Assert.Equal(0, Main(out string output, "/projectId:Web Site Factory", "/projectName:Unschemed", "/objects:Customers,SiteContent"));
            Assert.True(File.Exists(Path.Combine(project, "app", "models", "SiteContent.model.xml")));
            Assert.False(File.Exists(Path.Combine(project, "app", "models", "Customers1.model.xml")));
            Assert.False(File.Exists(Path.Combine(project, "app", "models", "SiteContent1.model.xml")));
        }

        [Fact]
        public void RetractStopsTheBuildWithTheErrorText()
        {
            string project = Installed.Example("Web Site Factory", "Retracted");
            string errors = Path.Combine(project, "app", "errors.xml");
            File.WriteAllText(errors, "<error " + Ns + ">The order list does not compile.</error>");
            string file = Path.Combine(project, "DataAquarium.Project.xml");
            File.WriteAllText(file, File.ReadAllText(file).Replace("command=\"echo\" arguments=\"Order Desk is generated.\"",
                string.Format("command=\"cp\" arguments=\"'{0}' '{1}'\"", errors, Path.Combine(project, "Errors.xml"))));
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"/projectId:Web Site Factory\" /projectName:Retracted /session:retracted:50",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelsaLia.exe")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(100, process.ExitCode);
                Assert.Contains("The order list does not compile.", output);
            }
            string session = Path.Combine(Path.GetDirectoryName(Installed.LibraryRoot), "Sessions");
            Assert.True(File.Exists(Path.Combine(session, "retracted-done.txt")));
            string trace = string.Empty;
            foreach (string part in Directory.GetFiles(session, "retracted-*.txt"))
                trace += File.ReadAllText(part);
            Assert.Contains("retract path=\"Errors.xml\"", trace);
            Assert.False(File.Exists(Path.Combine(project, "WebSite", "Bin", "OrderDesk.snk")));
        }

        [Fact]
        public void StepWithoutItsRequiredAttributeFails()
        {
            Installed.Example("Step Checks", "Broken", "<project " + Ns + "><delete/></project>");
            Assert.Equal(1, Main(out string output, "/projectId:Step Checks", "/projectName:Broken"));
            Assert.Contains("Error: Element 'delete' requires 'path' attribute.", output);
        }

        [Fact]
        public void ExecuteWithoutWaitingStartsACommandLineOnlyOnce()
        {
            Installed.Example("Step Checks", "Twice", "<project " + Ns + ">" +
                "<execute fileName='/bin/sleep' arguments='9.25'/><execute fileName='/bin/sleep' arguments='9.25'/></project>");
            Assert.Equal(0, Main(out string output, "/projectId:Step Checks", "/projectName:Twice"));
            int started = 0;
            foreach (Process process in Process.GetProcessesByName("sleep"))
            {
                if (File.ReadAllText("/proc/" + process.Id + "/cmdline") == "/bin/sleep\09.25\0")
                {
                    started++;
                    process.Kill();
                }
            }
            Assert.Equal(1, started);
        }

        private static ProjectBuilder Build(string script, StringWriter trace)
        {
            Installed.Example("Step Checks", "Checks", "<project " + Ns + ">" + script + "</project>");
            ProjectBuilder.BuildMode = false;
            TraceListener[] listeners = new TraceListener[Trace.Listeners.Count];
            Trace.Listeners.CopyTo(listeners, 0);
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(trace));
            try
            {
                ProjectBuilder builder = new ProjectBuilder("Step Checks", "Checks");
                builder.Execute();
                return builder;
            }
            finally
            {
                Trace.Listeners.Clear();
                Trace.Listeners.AddRange(listeners);
            }
        }

        [Fact]
        public void RetractResumesThatManyStepsBackOutsideTheCommandLine()
        {
            ProjectBuilder builder = Build(
                "<variable name='First' select=\"'a'\" append=''/>" +
                "<variable name='Runs' select=\"'x'\" append=''/>" +
                "<retract path='DataModel.xml' test=\"$Runs = 'x'\" steps='1'/>" +
                "<variable name='Last' select='count(/dataModel/table)'/>", new StringWriter());
            Assert.Equal("a", builder.ReadVariable("$First"));
            Assert.Equal("xx", builder.ReadVariable("$Runs"));
            Assert.Equal("0", builder.ReadVariable("$Last"));

            // Without steps the block ends at the retract.
            builder = Build("<retract path='DataModel.xml' test='/dataModel'/><variable name='Last' select=\"'z'\"/>", new StringWriter());
            Assert.Equal(string.Empty, builder.ReadVariable("$Last"));
        }

        [Fact]
        public void CleanKeepsAFolderThatHoldsOnlySubfolders()
        {
            Build("<clean path='WebSite\\App_Code'/>", new StringWriter());
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Installed.LibraryRoot), "Projects", "Step Checks", "Checks", "WebSite", "App_Code", "Rules", "CustomersBusinessRules.cs")));
        }

        [Fact]
        public void FolderDocumentWithATrailingSeparatorGivesRelativePaths()
        {
            ProjectBuilder builder = Build("<document path='{$ProjectPath}\\WebSite\\'>" +
                "<variable name='Folder' select=\"/fileSystem/folder[@name='js']/@path\"/>" +
                "<variable name='File' select=\"/fileSystem/file[@name='Default.html']/@path\"/></document>", new StringWriter());
            Assert.Equal("js", builder.ReadVariable("$Folder"));
            Assert.Equal("Default.html", builder.ReadVariable("$File"));
        }

        [Fact]
        public void EndedSessionKeepsItsLastLog()
        {
            OnTimeTraceListener listener = new OnTimeTraceListener();
            listener.StartSession("ended:50");
            Thread.Sleep(100);
            listener.WriteLine("The last line.");
            listener.EndSession();
            Thread.Sleep(200);
            string trace = string.Empty;
            foreach (string part in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Installed.LibraryRoot), "Sessions"), "ended-*.txt"))
                trace += File.ReadAllText(part);
            Assert.Contains("The last line.", trace);
        }

        [Fact]
        public void SiteContentFieldsMatchByNormalisedNameAndMaskingKeepsAPart()
        {
            StringWriter trace = new StringWriter();
            ProjectBuilder builder = Build(
                "<variable name='TargetFramework' select=\"'4.8'\"/>" +
                "<document path='Controllers.xml'><variable name='SITE_CONTENT_VARIABLES'/></document>" +
                "<variable name='Secret' select=\"'Secret'\" sensitive='true'/>" +
                "<variable name='Short' select=\"'Pwd=ab;'\" sensitive='true'/>", trace);
            Assert.Equal("SiteContentID", builder.ReadVariable("$SiteContentSiteContentID"));
            Assert.Equal("DataFileName", builder.ReadVariable("$SiteContentFileName"));
            Assert.Equal("Data_Content_Type", builder.ReadVariable("$SiteContentContentType"));
            Assert.Equal("Modified_Date", builder.ReadVariable("$SiteContentModifiedDate"));
            Assert.Null(builder.ReadVariable("$SiteContentRoleExceptions"));
            Assert.Contains("is equal to \"S**********\"", trace.ToString());
            Assert.Contains("is equal to \"Pwd=**********;\"", trace.ToString());

            builder = Build("<document path='Controllers.xml'><variable name='SITE_CONTENT_VARIABLES'/></document>", trace);
            Assert.Equal(string.Empty, builder.ReadVariable("$SiteContentTableName"));
        }

        [Fact]
        public void ResourceNamesAreMangledOutsideTheWebSiteProjectTypes()
        {
            new ProjectBuilder("Step Checks", "Checks");
            Assert.Equal(Path.Combine("x", "Resources.fr_.txt"), ProjectBuilder.ResourceFileName(Path.Combine("x", "Resources.fr.txt")));
            Assert.Equal(Path.Combine("x", "Strings.en_US.txt"), ProjectBuilder.ResourceFileName(Path.Combine("x", "Strings.en-US.txt")));
            Assert.Equal(Path.Combine("x", "ClientLibrary.fr.txt"), ProjectBuilder.ResourceFileName(Path.Combine("x", "ClientLibrary.fr.txt")));
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            Assert.Equal(Path.Combine("x", "Resources.fr.txt"), ProjectBuilder.ResourceFileName(Path.Combine("x", "Resources.fr.txt")));
        }
    }
}
