using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VelsaLia.UI
{
    /// <summary>
    /// The main window: the toolbar, the Project Explorer tabs and the web browser with the
    /// Library's start page.
    /// </summary>
    public class MainForm : Form
    {
        private WebBrowser _browser;
        private TabControl _tabControl;
        private ToolStrip _toolStrip;
        private ToolTip _toolTip;

        public MainForm()
        {
            Text = "VelsaLia";
            Size = new Size(1024, 700);
            _toolTip = new ToolTip();
            _toolStrip = new ToolStrip();
            _toolStrip.Dock = DockStyle.Top;
            _toolStrip.Items.Add(new ToolStripLabel("Project Explorer"));
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel1;
            Controls.Add(split);
            split.SplitterDistance = 280;
            _tabControl = new TabControl();
            _tabControl.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(_tabControl);
            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.ObjectForScripting = new MyContext();
            split.Panel2.Controls.Add(_browser);
            Controls.Add(_toolStrip);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Generator.ProjectBuilderCleanup.Start();
            Monitor.Start();
            string startPage = Path.Combine(LibraryManager.Current.LibraryRoot, @"_System\StartPage.htm");
            if (File.Exists(startPage))
                _browser.Navigate(startPage);
        }

        public WebBrowser Browser
        {
            get { return _browser; }
        }

        public TabControl TabControl
        {
            get { return _tabControl; }
        }

        public ToolStrip ToolStrip
        {
            get { return _toolStrip; }
        }

        public ToolTip ToolTip
        {
            get { return _toolTip; }
        }

        public TreeView SelectedTreeView
        {
            get
            {
                TabPage tab = _tabControl.SelectedTab;
                if (tab == null || tab.Controls.Count == 0)
                    return null;
                return tab.Controls[0] as TreeView;
            }
        }

        public TreeView PagesTreeView
        {
            get
            {
                foreach (TabPage tab in _tabControl.TabPages)
                    if (tab.Name == "Pages" && tab.Controls.Count > 0)
                        return tab.Controls[0] as TreeView;
                return null;
            }
        }

        public bool ToolStripHasChanged { get; set; }

        public void SynchronizeWithDesigner()
        {
        }

        public void NavigateTo()
        {
        }

        public void FocusExplorer()
        {
            TreeView tree = SelectedTreeView;
            if (tree != null)
                tree.Focus();
        }
    }
}
