using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using VelsaLia.Designer.Tools;

namespace VelsaLia.UI
{
    /// <summary>
    /// The main window: the toolbar, the Project Explorer tabs and the web browser with the
    /// Library's start page, then the designer page of the project opened in the explorer.
    /// </summary>
    public class MainForm : Form
    {
        private StandInWebBrowser _browser;
        private TabControl _tabControl;
        private ToolStrip _toolStrip;
        private ToolTip _toolTip;
        private ImageList _imageList;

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
            _imageList = new ImageList();
            _imageList.ColorDepth = ColorDepth.Depth32Bit;
            // With its handle made the list keeps copies of the images that it is given: the
            // explorer disposes of its dimmed images once they are added.
            _imageList.Handle.ToInt64();
            _tabControl = new TabControl();
            _tabControl.Dock = DockStyle.Fill;
            _tabControl.ImageList = _imageList;
            _tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            split.Panel1.Controls.Add(_tabControl);
            _browser = new StandInWebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.ObjectForScripting = new MyContext();
            _browser.Navigated += Browser_Navigated;
            split.Panel2.Controls.Add(_browser);
            Controls.Add(_toolStrip);
            Application.Idle += Application_Idle;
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

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.Idle -= Application_Idle;
            base.OnFormClosed(e);
        }

        public StandInWebBrowser Browser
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

        /// <summary>
        /// The images of the explorer's tabs, trees and actions.
        /// </summary>
        public ImageList ImageList
        {
            get { return _imageList; }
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

        /// <summary>
        /// The tree of the explorer's tab named "Pages", if the explorer has one.
        /// </summary>
        public TreeView PagesTreeView
        {
            get
            {
                if (_tabControl.TabCount == 0)
                    return null;
                int index = 0;
                XPathNodeIterator tabs = Explorer.Select("e:tabs/e:tab");
                while (tabs.MoveNext() && index < _tabControl.TabCount)
                {
                    if (tabs.Current.GetAttribute("name", string.Empty) == "Pages")
                        return _tabControl.TabPages[index].Controls[0] as TreeView;
                    index++;
                }
                return null;
            }
        }

        /// <summary>
        /// Set when the explorer's selection or actions change: the toolbar shows the buttons of
        /// the selected tab and node when the window is next idle.
        /// </summary>
        public bool ToolStripHasChanged { get; set; }

        /// <summary>
        /// Selects the explorer's node of the designer page's current address.
        /// </summary>
        public void SynchronizeWithDesigner()
        {
            if (_browser.Url != null)
                Explorer.Synchronize(_browser.Url.ToString());
        }

        /// <summary>
        /// Asks for the address of a node ("tab://Controllers/Controller/Name=Customers"), then
        /// finds the node and runs its action.
        /// </summary>
        public void NavigateTo()
        {
            using (Form prompt = new Form())
            {
                prompt.Text = "Navigate To";
                prompt.ClientSize = new Size(400, 70);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MinimizeBox = prompt.MaximizeBox = false;
                TextBox url = new TextBox();
                url.SetBounds(8, 8, 384, 22);
                url.Text = "tab://";
                Button ok = new Button();
                ok.Text = "OK";
                ok.SetBounds(317, 38, 75, 26);
                ok.DialogResult = DialogResult.OK;
                prompt.Controls.AddRange(new Control[] { url, ok });
                prompt.AcceptButton = ok;
                if (prompt.ShowDialog(this) == DialogResult.OK && !Explorer.NavigateTo(url.Text.Trim()))
                    MessageBox.Show(string.Format("\"{0}\" is not found.", url.Text), prompt.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void FocusExplorer()
        {
            TreeView tree = SelectedTreeView;
            if (tree != null)
                tree.Focus();
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_tabControl.SelectedIndex >= 0)
                Explorer.PopulateTab(_tabControl);
            ToolStripHasChanged = true;
        }

        private void Browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if (_tabControl.TabCount > 0)
                Explorer.Synchronize(e.Url.ToString());
        }

        private void Application_Idle(object sender, EventArgs e)
        {
            if (ToolStripHasChanged)
                UpdateToolStrip();
        }

        /// <summary>
        /// Shows the buttons of the selected tab and those of the selected node's kind whose
        /// condition ("when") the node meets, and hides the others.
        /// </summary>
        private void UpdateToolStrip()
        {
            ToolStripHasChanged = false;
            TreeView tree = SelectedTreeView;
            ExplorerNode node = tree == null || tree.SelectedNode == null ? null : tree.SelectedNode.Tag as ExplorerNode;
            foreach (ToolStripItem item in _toolStrip.Items)
            {
                object[] tag = item.Tag as object[];
                if (tag == null)
                    continue;
                if ("Tab".Equals(tag[0]))
                    item.Visible = _tabControl.SelectedTab != null && _tabControl.SelectedTab.Text == (string)tag[1];
                else
                    item.Visible = node != null && node.Name == (string)tag[0] && (string.IsNullOrEmpty((string)tag[2]) || node.EvaluateBoolean((string)tag[2]));
            }
        }
    }
}
