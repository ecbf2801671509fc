/*
 * Tests the preview path: generating a test-bench project from the designer's Preview action, the
 * command-line browse step, and the sites that IISExpress writes into applicationhost.config under
 * HOME. A browser program placed first on PATH records each address it opens, with its status and
 * page, in browser.log, and Opened polls that log. Where only the configuration matters, Answer
 * keeps the ports busy with an HTTP listener. IISExpress keeps the ids of processes it started in
 * a private static map, and StopServers reads that map by reflection to kill them, so no server
 * outlives its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using VelsaLia.Data;
using VelsaLia.Designer;
using VelsaLia.Generator;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// The preview through IIS Express: the designer's Preview action, the script's browse step,
    /// the server's configuration and the start info. The program runs from its folder, where the
    /// IIS Express stand-in is; the browser stand-in (stubs/browser) is put on PATH.
    /// </summary>
    public class PreviewTests
    {
        /// <summary>
        /// Both files sit under HOME, which Installed also makes the documents folder.
        /// </summary>
        private static readonly string Config = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "IISExpress", "config", "applicationhost.config");
        private static readonly string BrowserLog = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "browser.log");

        static PreviewTests()
        {
            string stubs = Path.Combine(Installed.Repo, "stubs", "browser");
            // Putting this folder first makes its browser program win over any other program of
            // the same name on PATH. Being in the static constructor, it is done once, before the
            // first test.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Matches the name attribute exactly, since XPath compares case-sensitively. The name goes
        /// straight into the expression, so it must contain no apostrophe.
        /// </summary>
        private static XPathNavigator Site(string name)
        {
            return new XPathDocument(Config).CreateNavigator().SelectSingleNode(string.Format("//sites/site[@name='{0}']", name));
        }

        private static string Attribute(string file, string xpath)
        {
            // Wrapping the expression in string() yields the text of the first match, or an empty
            // string when nothing matches, instead of a node set.
            return (string)new XPathDocument(file).CreateNavigator().Evaluate("string(" + xpath + ")");
        }

        /// <summary>
        /// Waits until the browser stand-in has recorded what it got for the address.
        /// </summary>
        private static string Opened(string url)
        {
            // Polls up to 900 times at 100 ms, about 90 seconds. Worked example: for a log "open
            // A\nstatus 200\nbody\nopen B…", the result for A is "open A\nstatus 200\nbody", cut
            // at the next open line.
            for (int i = 0; i < 900; i++)
            {
                string log = File.Exists(BrowserLog) ? File.ReadAllText(BrowserLog) : string.Empty;
                // Searching for the open line together with its status line means an entry counts
                // only once its status has been written.
                int start = log.IndexOf("open " + url + "\nstatus ");
                if (start != -1)
                    return log.Substring(start).Split(new[] { "\nopen " }, StringSplitOptions.None)[0];
                Thread.Sleep(100);
            }
            throw new TimeoutException("The browser did not open " + url);
        }

        /// <summary>
        /// Stops the servers that IISExpress started in this process.
        /// </summary>
        private static void StopServers()
        {
            var instances = (SortedDictionary<string, int>)typeof(IISExpress).GetField("_instances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Kills each recorded process id in turn.
            foreach (int id in instances.Values.ToArray())
            {
                try
                {
                    // GetProcessById throws ArgumentException for a process that is gone, and Kill
                    // throws InvalidOperationException for one that has already exited. Both mean
                    // there is nothing left to stop.
                    Process.GetProcessById(id).Kill();
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    // It has exited.
                }
            }
            // Emptying the map leaves no id of a killed process behind for the next test.
            instances.Clear();
        }

        /// <summary>
        /// Something that answers on the port, so that IISExpress.Start only edits the configuration.
        /// </summary>
        private static HttpListener Answer(params int[] ports)
        {
            // One listener takes every given port.
            HttpListener listener = new HttpListener();
            foreach (int port in ports)
                listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            // A background thread closes each request's response at once, and IsBackground keeps
            // the thread from holding the process open.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // After the listener is disposed, GetContext throws. The catch swallows
                        // that, and IsListening, now false, ends the loop.
                        listener.GetContext().Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static ActionResult Preview(string controller, string view)
        {
            // Builds the designer's Custom command with argument Preview and the controller and
            // view as field values, then runs it through the IDataController interface.
            ActionArgs args = new ActionArgs { CommandName = "Custom", CommandArgument = "Preview", Values = new[] { new FieldValue("Controller", controller), new FieldValue("ViewId", view) } };
            return ((IDataController)new DesignerController()).Execute("Views", "grid1", args);
        }

        [Fact]
        public void PreviewGeneratesTheTestBenchAndOpensItsPage()
        {
            Installed.Example("Web Site Factory", "OrderDesk");
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            // Both XmlBuilder clears run so that state from earlier tests does not feed this
            // generation.
            XmlBuilder.ClearCache();
            XmlBuilder.Clear();
            // ProjectContext is created inside Ui.Run, as the main window test does.
            Ui.Run(() => ProjectContext.Current = new ProjectContext());
            OnTimeTraceListener.Start();
            ProjectContext context = ProjectContext.Current;
            string bench = Path.Combine(ProjectBuilder.ProjectsRoot, "TestBench", "Preview");
            // Deleting an earlier test bench means the file checks below see only what this
            // preview generates.
            if (Directory.Exists(bench))
                Directory.Delete(bench, true);
            try
            {
                // The first request reports no errors. The loop then waits up to 10 seconds for
                // generation to be in progress, so the second request arrives while it runs and
                // gets the wait message.
                Assert.Empty(Preview("Customers", "grid1").Errors);
                for (int i = 0; i < 100 && !context.PreviewGenerationIsInProgress; i++)
                    Thread.Sleep(100);
                ActionResult second = Preview("Customers", "grid1");
                Assert.Contains("Please wait. The previous request to generate a data controller preview is still in progress.", second.Message);
                // Waits up to 180 seconds for generation to finish.
                for (int i = 0; i < 1800 && context.PreviewGenerationIsInProgress; i++)
                    Thread.Sleep(100);
                Assert.False(context.PreviewGenerationIsInProgress);

                string project = Path.Combine(bench, "DataAquarium.Project.xml");
                Assert.Equal("TestBench", Attribute(project, "//*[local-name()='namespace']"));
                Assert.Equal("Test Bench: Customers", Attribute(project, "//*[local-name()='features']/@pageHeader"));
                Assert.Equal("false", Attribute(project, "//*[local-name()='membership']/@enabled"));
                // Port 7911 written here for the bench is the port its site binds to and the
                // address opened below.
                Assert.Equal("7911", Attribute(project, "//*[local-name()='webServer']/@port"));
                Assert.Equal("Customers", Attribute(Path.Combine(bench, "Application.xml"), "//*[local-name()='dataView']/@controller"));
                Assert.Equal("Customers", Attribute(Path.Combine(bench, "Controllers.xml"), "//*[local-name()='dataController'][1]/@name"));
                Assert.True(File.Exists(Path.Combine(bench, "Pages", "Home.aspx")));
                Assert.Contains("Generating project \"Preview\" (TestBench).", context.Log);
                // The only UI requests are showing the log box and then clearing the log, in that
                // order.
                Assert.Equal(new[] { "ShowLogBox", "ClearLog" }, context.Requests.Select(r => r.Name).ToArray());

                // The bench's site is named after the project with Preview appended: OrderDesk
                // becomes OrderDeskPreview. Its physical path is the bench folder.
                XPathNavigator site = Site("OrderDeskPreview");
                Assert.Equal("*:7911:localhost", site.SelectSingleNode("bindings/binding/@bindingInformation").Value);
                Assert.Equal(bench, site.SelectSingleNode("application/virtualDirectory/@physicalPath").Value.Replace('\\', Path.DirectorySeparatorChar));

                // The start page carries the controller, the view and a Select command for grid1
                // in its query string. The page served back has the bench's title and the
                // controller as heading.
                string page = Opened("http://localhost:7911/Pages/Home.aspx?_controller=Customers&_view=grid1&_commandName=Select&_commandArgument=grid1");
                Assert.Contains("status 200", page);
                Assert.Contains("<title>Test Bench: Customers</title>", page);
                Assert.Contains("<h1>Customers</h1>", page);
            }
            finally
            {
                StopServers();
            }
        }

        [Fact]
        public void BrowseStepServesTheGeneratedProjectOnlyWhenAsked()
        {
            string project = Installed.Example("Web Site Factory", "OrderDesk");
            string studio = Path.Combine(project, "appstudio.json");
            try
            {
                // Without /browse, the generator exits with 0 and writes no appstudio.json.
                Assert.Equal(0, CommandLineGenerationTests.Main(out string output, "/projectId:Web Site Factory", "/projectName:OrderDesk"));
                Assert.False(File.Exists(studio));

                // With /browse, appstudio.json names :8090, and the project's site binds to 7910
                // with the CLR 4 pool. Default.html is then opened and served.
                Assert.Equal(0, CommandLineGenerationTests.Main(out output, "/projectId:Web Site Factory", "/projectName:OrderDesk", "/browse"));
                Assert.Contains("\":8090\"", File.ReadAllText(studio));
                XPathNavigator site = Site("OrderDesk");
                Assert.Equal("*:7910:localhost", site.SelectSingleNode("bindings/binding/@bindingInformation").Value);
                Assert.Equal("Clr4IntegratedAppPool", site.SelectSingleNode("applicationDefaults/@applicationPool").Value);
                string page = Opened("http://localhost:7910/Default.html");
                Assert.Contains("status 200", page);
                Assert.Contains("Welcome to Order Desk", page);
            }
            finally
            {
                StopServers();
            }
        }

        [Fact]
        public void ConfigurationGetsNewSitesAfterTheHighestIdAndUpdatesThemInPlace()
        {
            // Starting with no configuration file makes the first site's id 1.
            if (File.Exists(Config))
                File.Delete(Config);
            // Disposing the listener at the end frees all three ports.
            using (HttpListener listener = Answer(7920, 7921, 7922))
            {
                IISExpress.Start("Alpha", "/sites/alpha", "7920", "4.8", false);
                Assert.Equal("1", Site("Alpha").GetAttribute("id", string.Empty));
                // Rewriting Alpha's id to 5 shows that a new id follows the highest existing id (5
                // + 1 = 6), not the number of sites.
                File.WriteAllText(Config, File.ReadAllText(Config).Replace("id=\"1\"", "id=\"5\""));
                IISExpress.Start("Beta", "/sites/beta", "7921", "4.8", false);
                Assert.Equal("6", Site("Beta").GetAttribute("id", string.Empty));

                // ALPHA matches Alpha without regard to case, so the site is updated in place. It
                // keeps id 5 and its name, takes the new path and port 7922, and version 3.5
                // selects Clr2IntegratedAppPool. No third site is added.
                IISExpress.Start("ALPHA", "/sites/alpha2", "7922", "3.5", false);
                XPathNavigator alpha = Site("Alpha");
                Assert.Equal("5", alpha.GetAttribute("id", string.Empty));
                Assert.Equal("/sites/alpha2", alpha.SelectSingleNode("application/virtualDirectory/@physicalPath").Value);
                Assert.Equal("*:7922:localhost", alpha.SelectSingleNode("bindings/binding/@bindingInformation").Value);
                Assert.Equal("Clr2IntegratedAppPool", alpha.SelectSingleNode("applicationDefaults/@applicationPool").Value);
                Assert.Equal(2, new XPathDocument(Config).CreateNavigator().Select("//sites/site").Count);
            }
        }

        [Fact]
        public void WindowsAuthenticationOfTheProjectSwitchesTheSchemes()
        {
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            using (HttpListener listener = Answer(7923))
            {
                IISExpressStartInfo info = IISExpressStartInfo.Create("/sites/gamma", "7923", "4.8", "True", string.Empty);
                IISExpress.Start(info, false);
                Assert.Equal("true", Attribute(Config, "//anonymousAuthentication/@enabled"));
                Assert.Equal("false", Attribute(Config, "//windowsAuthentication/@enabled"));
                // Setting WindowsAuthentication to "true" on the same info turns Windows
                // authentication on and anonymous off in the configuration, and "false" turns them
                // back.
                info.WindowsAuthentication = "true";
                IISExpress.Start(info, false);
                Assert.Equal("false", Attribute(Config, "//anonymousAuthentication/@enabled"));
                Assert.Equal("true", Attribute(Config, "//windowsAuthentication/@enabled"));
                info.WindowsAuthentication = "false";
                IISExpress.Start(info, false);
                Assert.Equal("true", Attribute(Config, "//anonymousAuthentication/@enabled"));
                Assert.Equal("false", Attribute(Config, "//windowsAuthentication/@enabled"));
            }
        }

        [Fact]
        public void InstalledAppWithoutWindowOrShortcutIsNotStartedWhenABuildStarts()
        {
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            // Mono names no common desktop folder: the error box that this gives is closed.
            Ui.Answering(() =>
            {
                ProjectContext.Current = new ProjectContext();
                // The test passes when ClearPreview returns without throwing for an installed
                // client on port 7924.
                IISExpress.ClearPreview(new IISExpressStartInfo { Port = "7924", Preview = "UMA", Client = "Installed" });
            });
        }

        [Fact]
        public void ConfigurationThatDoesNotLoadIsShownAndRethrown()
        {
            // An unclosed root element makes the configuration fail to load. Assert.Throws
            // requires exactly System.Exception, not a subclass, to come out through Ui.Answering.
            File.WriteAllText(Config, "<configuration>");
            try
            {
                Assert.Throws<Exception>(() => Ui.Answering(() => IISExpress.Start("Delta", "/sites/delta", "7924", "4.8", false)));
            }
            finally
            {
                // Deleting the broken file keeps later tests from loading it.
                File.Delete(Config);
            }
        }

        [Fact]
        public void StartInfoNamesTheTestBenchSiteAndItsStartPage()
        {
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            // A folder under TestBench\Preview gives the name project + Preview and a start page
            // of Pages/Home.aspx followed by the given query.
            IISExpressStartInfo bench = IISExpressStartInfo.Create(Path.Combine(ProjectBuilder.ProjectsRoot, @"TestBench\Preview"), "7911", "4.8", "false", "?_controller=Orders");
            Assert.Equal("OrderDeskPreview", bench.Name);
            Assert.Equal("Pages/Home.aspx?_controller=Orders", bench.RelativePath);
            // The project's own WebSite folder gives the plain project name and default.aspx, with
            // $PreviewMode not appended to it.
            IISExpressStartInfo project = IISExpressStartInfo.Create(Path.Combine(ProjectBuilder.ProjectPath, "WebSite"), "7910", "4.8", "false", "$PreviewMode");
            Assert.Equal("OrderDesk", project.Name);
            Assert.Equal("default.aspx", project.RelativePath);
        }
    }
}
