using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Designer;
using VelsaLia.Designer.Tools;
using VelsaLia.Generator;

namespace VelsaLia.UI
{
    /// <summary>
    /// The project open in the designer: the start page's call that opens it in the Project
    /// Explorer, and what the explorer and the designer page ask of the project context.
    /// </summary>
    public partial class ProjectContext
    {
        private Thread _generation;

        /// <summary>
        /// The start page's call: the project becomes the current one, its documents are connected,
        /// the explorer shows its tabs and the browser the designer page.
        /// </summary>
        public void OpenProject(string projectId, string projectName)
        {
            new ProjectBuilder(projectId, projectName);
            if (ProjectBuilder.RequiresSync)
            {
                SyncClient.Init(ProjectBuilder.ProjectPath);
            }
            XmlBuilder.Clear();
            XmlBuilder.ClearCache();
            XmlBuilder.ConnectToControllers();
            XmlBuilder.ConnectToApplication();
            LastSelectedKeyValues = null;
            Explorer.ResetConfiguration();
            MainForm.TabControl.TabPages.Clear();
            Explorer.Initialize(MainForm.TabControl, MainForm.ImageList);
            MainForm.Browser.Navigate(new Uri(Path.Combine(ProjectBuilder.LibraryRoot, "_System", "Designer.htm")).AbsoluteUri);
        }

        /// <summary>
        /// The key values of the row last selected in the designer page, which the page sets.
        /// </summary>
        public string LastSelectedKeyValues { get; set; }

        /// <summary>
        /// The node of the project's Controllers.xml that the expression (prefix "c") selects, or null.
        /// </summary>
        public XPathNavigator SelectNodeFromController(string xpath)
        {
            XmlBuilder controllers = XmlBuilder.ConnectToControllers();
            XmlNamespaceManager resolver = new XmlNamespaceManager(controllers.Navigator.NameTable);
            resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            return controllers.Navigator.SelectSingleNode(xpath, resolver);
        }

        public void ScrollExplorerIntoView()
        {
            TreeView treeView = MainForm.SelectedTreeView;
            if (treeView != null && treeView.SelectedNode != null)
            {
                treeView.SelectedNode.EnsureVisible();
            }
        }

        /// <summary>
        /// Sets a property of the designer page to a JSON value; the page takes it with its requests.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            CreateRequest("SetProperty");
            _request.Arguments["name"] = name;
            _request.Arguments["value"] = value;
            SendRequest();
        }

        /// <summary>
        /// Generates the open project with its script, as the command line does, on a thread of
        /// its own; the trace goes to the log. With refresh the database metadata is read again.
        /// </summary>
        public void Generate(bool refresh)
        {
            if (_generation != null && _generation.IsAlive)
            {
                return;
            }
            if (OnTimeTraceListener.Current == null)
            {
                OnTimeTraceListener.Start();
            }
            string projectId = ProjectBuilder.ProjectId;
            string projectName = ProjectBuilder.ProjectName;
            // As the command line does, a team project's shared logs are composed from the
            // users' revisions first, with the progress form showing.
            if (ProjectBuilder.RequiresSync)
            {
                SyncClient.Refresh(projectId, projectName);
            }
            ShowLogBox();
            _generation = new Thread(delegate ()
            {
                ProjectBuilder.BuildModeRefresh = refresh;
                try
                {
                    new ProjectBuilder(projectId, projectName).Execute();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: " + ex.Message);
                }
                ProjectBuilder.BuildModeRefresh = false;
            });
            _generation.IsBackground = true;
            _generation.Start();
        }

        /// <summary>
        /// The designer page's call after it changed a row: the explorer's monitor rules refresh
        /// the trees.
        /// </summary>
        public void RefreshTreeViewNode(string controller, string view, string commandName, string values, string url)
        {
            Explorer.RefreshTreeViewNode(controller, view, commandName, values, url);
        }

        /// <summary>
        /// The designer page's call for an element it shows (its css path): the explorer opens the
        /// node that its inspect rules find.
        /// </summary>
        public bool Inspect(string cssPath)
        {
            return Explorer.Inspect(cssPath);
        }
    }
}
