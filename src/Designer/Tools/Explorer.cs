/*
 * Builds the tabbed project trees from an XML configuration and keeps them in step with an
 * embedded web browser. The configuration is read once and cached. Initialize loads the images and
 * toolbar buttons and creates one tab and tree per configured tab, wiring every tree event to the
 * static handlers here; tabs are filled lazily by PopulateTab, and nodes are filled by
 * ExplorerNode when expanded. Selection, drag-and-drop, clipboard and label-edit gestures become
 * node-set commands, which ExecuteNodeSetAction runs through DesignerController and follows with
 * Refresh, passing a semicolon-separated descriptor string. Refresh, Synchronize and Inspect match
 * such strings against regex rules in the configuration, fill URL templates from them, and then
 * expand, refresh, focus or navigate tree nodes. State is shared through static fields: the drag
 * flags, the pending drop action, the cached navigator and namespace manager, and the URL or match
 * read by regex callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using VelsaLia.Data;
using VelsaLia.Generator;
using VelsaLia.UI;

namespace VelsaLia.Designer.Tools {
    /// <summary>
    /// Every member is static, so all tab trees share one set of flags and one cached
    /// configuration.
    /// </summary>
    public class Explorer {

        /// <summary>
        /// Recognizes the header of node-set text placed on the clipboard: group 1 is the requested
        /// operation (move or copy) and group 2 is the node type name passed to CanDrop. The match
        /// may occur anywhere in the text, not only at its start.
        /// </summary>
        public static Regex ClipboardNodeSetRegex = new Regex("<nodeSet action=\"(move|copy)\" type=\"(\\w+)\">");

        /// <summary>
        /// Written by treeView_DragOver on every drag move and read by GiveFeedback for the cursor,
        /// by DragDrop as the lower-cased action name, and by BeforeSelect, which consumes a
        /// pending After once.
        /// </summary>
        public static DragDropAction DropAction = DragDropAction.None;
        /// <summary>
        /// True from StartDragging until StopDragging; while it is set, BeforeSelect leaves the
        /// multi-selection untouched, so StartDragging can assign SelectedNode without clearing it.
        /// </summary>
        public static bool Dragging = false;
        /// <summary>
        /// One-shot flag: when it is set, the next BeforeSelect resets it and skips all
        /// multi-selection handling. It is set by a right click on an already selected node and by
        /// Synchronize.
        /// </summary>
        public static bool Inspecting = false;
        /// <summary>
        /// Set by ExecuteNodeSetAction after a successful command when the action moves, copies,
        /// reorders, renames or configures nodes.
        /// </summary>
        public static bool RequiresFocus = false;

        /// <summary>
        /// Win32 values used with the imported functions: GWL_STYLE selects the window style word,
        /// WS_VSCROLL is the vertical scrollbar style bit, and TVS_NOTOOLTIPS turns off the native
        /// tree view's label tooltips.
        /// </summary>
        public const int SWP_HIDEWINDOW = 0x0080;
        public const int SWP_SHOWWINDOW = 0x0040;
        public const int GWL_STYLE = -16;
        public const int WS_VSCROLL = 0x00200000;
        public const int TVS_NOTOOLTIPS = 0x0080;

        /// <summary>
        /// With the theme name "EXPLORER", the tree views are given the Windows Explorer visual
        /// style in Initialize.
        /// </summary>
        [DllImport("uxtheme", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr hWnd, string textSubAppName, string textSubIdList);

        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int wFlags);

        /// <summary>
        /// Used together with GetWindowLong to OR an extra style bit into a tree view's existing
        /// style.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Read in MouseMove to test for WS_VSCROLL, which shows whether the tree currently has a
        /// vertical scrollbar.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Returns the raw _contextNodeSetPath query value of the browser's current URL, with no
        /// URL decoding, or an empty string if it is absent.
        /// </summary>
        public static string ContextNodeSetPath {
            get {
                // The value runs lazily up to the next '&' or to the end of the URL; for example
                // "...&_contextNodeSetPath=a/b&x=1" gives "a/b".
                Match m = Regex.Match(ProjectContext.Current.MainForm.Browser.Url.ToString(), @"\&_contextNodeSetPath=(.+?)(\&|$)");
                if (!m.Success)
                    return string.Empty;
                return m.Groups[1].Value;
            }
        }

        /// <summary>
        /// Holds the navigator positioned on the root e:explorer element; it is null until first
        /// use and after ResetConfiguration.
        /// </summary>
        private static XPathNavigator _explorer;
        /// <summary>
        /// Created together with the cached navigator and used by every Select and SelectSingleNode
        /// call to resolve the "e" prefix.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager { get; set; }
        /// <summary>
        /// Lazily loads the explorer XML file from the library root and caches a navigator on its
        /// root element, so every relative XPath in this class, such as "e:tabs/e:tab", is
        /// evaluated from that element.
        /// </summary>
        public static XPathNavigator Configuration {
            get {
                if (_explorer == null) {
                    // If the file is missing or malformed, the exception escapes to whatever first
                    // touched Configuration, and nothing is cached, so the next access tries
                    // again.
                    XPathDocument document = new XPathDocument(Path.Combine(ProjectBuilder.LibraryRoot, @"_Explorer\VelsaLia.Explorer.xml"));
                    _explorer = document.CreateNavigator();
                    NamespaceManager = new XmlNamespaceManager(_explorer.NameTable);
                    // Every configuration query uses the prefix "e" for the explorer namespace
                    // registered here.
                    NamespaceManager.AddNamespace("e", "http://explorer.example/2011/explorer");
                    // The navigator is moved onto the root element after the namespace manager is
                    // built from the document's name table. If the root is not an e:explorer
                    // element, the cached value stays null and the file is reloaded on each
                    // access.
                    _explorer = _explorer.SelectSingleNode("/e:explorer", NamespaceManager);
                }
                return _explorer;
            }
        }

        /// <summary>
        /// Joins the browser's current folder, the given relative URL with _explorerNode inserted
        /// after each '?', and an _ObjectTitle parameter; the name and title are inserted
        /// unescaped.
        /// </summary>
        public static string ExpandUrl(string url, string name, string title) {
            // The lazy prefix stops just before the first word followed by ".htm" or ".ht", so
            // ".../app/Default.htm" gives ".../app/"; with url "Page.aspx?a=1", name N and title
            // T, the result is ".../app/Page.aspx?_explorerNode=N&a=1&_ObjectTitle=T". If the
            // browser URL does not match, the prefix is empty.
            return Regex.Match(ProjectContext.Current.MainForm.Browser.Url.ToString(), @"(.+?)\w+\.htm?")
                .Groups[1].Value + url.Replace("?", string.Format("?_explorerNode={0}&", name)) + string.Format("&_ObjectTitle={0}", title);
        }

        /// <summary>
        /// Descriptor string handed from FormatUrlArguments to the DoReplaceSyncToken callback,
        /// because a MatchEvaluator receives only the match.
        /// </summary>
        private static string _currentUrl;
        /// <summary>
        /// Regex match handed from Inspect to DoFormatCurrentMatch while its Regex.Replace runs; it
        /// is null at all other times.
        /// </summary>
        private static Match _currentMatch;

        /// <summary>
        /// Drops the cached navigator so that the next Configuration access re-reads the file and
        /// rebuilds NamespaceManager.
        /// </summary>
        public static void ResetConfiguration() {
            _explorer = null;
        }

        public static string ImageLibraryPath {
            get {
                return Path.Combine(ProjectBuilder.LibraryRoot, "_Explorer", "Images");
            }
        }

        /// <summary>
        /// Sets up the explorer once for a tab control. Images are (re)loaded only when fewer than
        /// five are present, and the tabs, trees and toolbar buttons are built only when the tab
        /// control has no pages. The toolbar item-count guards keep a repeated call from adding
        /// buttons twice.
        /// </summary>
        internal static void Initialize(TabControl tabControl, ImageList imageList) {
            // Fewer than five images is taken to mean that the image library has not been loaded
            // yet; the list is then rebuilt from scratch, and the tab pages are cleared below so
            // that the trees are rebuilt too.
            if (imageList.Images.Count < 5) {
                imageList.Images.Clear();
                // Each file is added under its file name as the key, which is how imageUrl
                // attributes and the "Altered_" variants look images up.
                var files = Directory.GetFiles(ImageLibraryPath);
                foreach (var file in files) {
                    imageList.Images.Add(Path.GetFileName(file), Image.FromFile(file));
                }

                // The transparent 16x16 bitmap gets white pixels in a staggered pattern and serves
                // as a texture that is painted over images to make dimmed "Altered_" copies.
                using (Bitmap checkerboard = new Bitmap(16, 16)) {
                    using (Graphics gfx = Graphics.FromImage(checkerboard)) {
                        gfx.Clear(Color.Transparent);
                    }

                    // Each row sets eight pixels, stepping i by two: row 0 sets x = 0, 2, …, 14
                    // and row 1 sets x = 1, 3, …, 15. The row parity then resets i to 1 or 0 for
                    // the next row.
                    int i = 0;
                    for (int j = 0; j < checkerboard.Height; ++j) {
                        for (int k = 0; k < checkerboard.Width / 2; ++k) {
                            checkerboard.SetPixel(i, j, Color.White);
                            i += 2;
                        }
                        if (j % 2 == 0) {
                            i = 1;
                        }
                        else {
                            i = 0;
                        }
                    }

                    // The brush tiles the pattern across each image, so images larger than 16x16
                    // are covered completely.
                    TextureBrush brush = new TextureBrush(checkerboard);
                    foreach (var file in files) {
                        string name = Path.GetFileName(file);
                        // Substring match: any file whose name contains one of these words gets no
                        // "Altered_" copy.
                        if (!Regex.IsMatch(name, "Cut|Copy|Paste|List|Properties|Home|VisualStudio")) {
                            // The image is decoded from an in-memory copy of the file's bytes, so
                            // that the drawing below changes only that copy and not the file or
                            // the already added original.
                            using (Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(file)))) {
                                using (Graphics imageGraphics = Graphics.FromImage(image)) {
                                    imageGraphics.FillRectangle(brush, new Rectangle(0, 0, image.Width, image.Height));
                                    imageList.Images.Add("Altered_" + name, image);
                                }
                            }
                        }
                    }
                }

                // Clearing the pages forces the tab-building branch below to run after the images
                // have been rebuilt.
                tabControl.TabPages.Clear();
            }

            // Builds one page and one tree per e:tab element. The pages are added in configuration
            // order, so a page's index equals the tab's position minus one, which PopulateTab and
            // RefreshPage rely on.
            if (tabControl.TabCount == 0) {

                // Layout is suspended while many toolbar items and controls are added, and resumed
                // near the end.
                ProjectContext.Current.MainForm.SuspendLayout();

                tabControl.TabPages.Clear();

                var toolbarItems = ProjectContext.Current.MainForm.ToolStrip.Items;
                // Global tab actions are added only while the toolbar holds fewer than ten items,
                // so that a second initialization does not duplicate them.
                if (ProjectContext.Current.MainForm.ToolStrip.Items.Count < 10) {
                    var globalActions = Select("e:tabs/e:tab/e:actions/e:action");
                    while (globalActions.MoveNext()) {
                        string actionName = globalActions.Current.GetAttribute("name", string.Empty);
                        string actionTitle = globalActions.Current.GetAttribute("text", string.Empty);
                        string argument = globalActions.Current.GetAttribute("argument", string.Empty);
                        string imageUrl = globalActions.Current.GetAttribute("imageUrl", string.Empty);
                        ToolStripButton button = new ToolStripButton();
                        button.Image = Image.FromFile(Path.Combine(Explorer.ImageLibraryPath, imageUrl));
                        button.DisplayStyle = ToolStripItemDisplayStyle.Image;
                        button.ToolTipText = actionTitle;
                        button.Visible = true;
                        // The tag layout {"Tab", tab text, action name, argument} is recognized by
                        // button_Click through its first element.
                        button.Tag = new object[] { "Tab", SelectSingleNode(globalActions.Current, "ancestor::e:tab/@text").Value, actionName, argument };
                        button.Click += new EventHandler(button_Click);
                        toolbarItems.Add(button);
                    }
                    // Separates the global tab actions from the node actions appended at the end.
                    toolbarItems.Add(new ToolStripSeparator());
                }

                var tabs = Select("e:tabs/e:tab");
                var tsItems = new List<ToolStripItem>();
                while (tabs.MoveNext()) {
                    // Node action buttons are generated only while the toolbar holds fewer than a
                    // hundred items. They are gathered in tsItems and appended after all tabs are
                    // built.
                    if (ProjectContext.Current.MainForm.ToolStrip.Items.Count < 100) {
                        var nodes = Select(tabs.Current, ".//e:node");
                        while (nodes.MoveNext()) {
                            var actions = Select(nodes.Current, "e:actions/e:action");
                            // The counter is the action's one-based position among the node's
                            // configured actions; skipped actions still advance it, so that it
                            // matches the numbering the context menu uses. For [Cut, Open,
                            // Delete], Open gets 2 and Delete gets 3.
                            int actionCount = 1;
                            while (actions.MoveNext()) {
                                string toolbar = actions.Current.GetAttribute("toolbar", string.Empty);
                                string actionName = actions.Current.GetAttribute("name", string.Empty);
                                // Actions flagged toolbar="false" and clipboard actions get no
                                // toolbar item.
                                if (toolbar == "false") {
                                    actionCount++;
                                    continue;
                                }
                                if (IsClipboardAction(actionName)) {
                                    actionCount++;
                                    continue;
                                }
                                string nodeName = nodes.Current.GetAttribute("name", string.Empty);
                                string actionTitle = actions.Current.GetAttribute("text", string.Empty);
                                string argument = actions.Current.GetAttribute("argument", string.Empty);
                                string when = actions.Current.GetAttribute("when", string.Empty);
                                if (string.IsNullOrEmpty(actionTitle))
                                    actionTitle = "Open";
                                // Browse is given a non-empty argument so that it becomes a button
                                // rather than a separator.
                                if (actionName == "Browse") {
                                    argument = "View in Browser";
                                    actionTitle = "Browse";
                                }
                                string imageUrl = actions.Current.GetAttribute("imageUrl", string.Empty);
                                if (string.IsNullOrEmpty(imageUrl))
                                    imageUrl = "Open.png";
                                // An action without an argument becomes a separator; the separator
                                // still receives the tag below.
                                if (string.IsNullOrEmpty(argument)) {
                                    tsItems.Add(new ToolStripSeparator());
                                }
                                else {
                                    ToolStripButton button = new ToolStripButton();
                                    button.Image = Image.FromFile(Path.Combine(Explorer.ImageLibraryPath, imageUrl));
                                    button.DisplayStyle = ToolStripItemDisplayStyle.Image;
                                    button.ToolTipText = actionTitle;
                                    // Buttons start hidden; the tag keeps the node name, position,
                                    // when condition and title together.
                                    button.Visible = false;
                                    button.Click += new EventHandler(button_Click);
                                    tsItems.Add(button);
                                }

                                // Tags the item just added, whether it is a button or a separator.
                                // button_Click reads only the node name and the position.
                                tsItems[tsItems.Count - 1].Tag = new object[] { nodeName, actionCount++, when, actionTitle };
                            }
                        }
                    }

                    TabPage tabPage = new TabPage(tabs.Current.GetAttribute("text", string.Empty));
                    tabControl.TabPages.Add(tabPage);
                    // IndexOfKey returns -1 when the tab's imageUrl is not in the image list,
                    // which leaves the tab without an icon.
                    tabPage.ImageIndex = imageList.Images.IndexOfKey(tabs.Current.GetAttribute("imageUrl", string.Empty));

                    var treeView = new MyTreeView();
                    tabPage.Controls.Add(treeView);
                    // UseWaitCursor doubles as a "not populated yet" marker: PopulateTab fills the
                    // tree only while it is set, and then clears it.
                    tabPage.UseWaitCursor = true;
                    treeView.ImageList = imageList;
                    treeView.Dock = DockStyle.Fill;
                    treeView.BorderStyle = BorderStyle.None;
                    treeView.Font = new Font("Segoe UI", 9F);
                    treeView.HideSelection = false;
                    treeView.ShowLines = false;
                    treeView.ItemHeight = 18;
                    treeView.AllowDrop = true;
                    treeView.BeforeExpand += new TreeViewCancelEventHandler(treeView_BeforeExpand);
                    treeView.MouseMove += new MouseEventHandler(treeView_MouseMove);
                    // The Opening handler is attached to an existing ContextMenuStrip, so
                    // MyTreeView must provide one when it is constructed.
                    treeView.ContextMenuStrip.Opening += new CancelEventHandler(ContextMenuStrip_Opening);
                    treeView.MouseClick += new MouseEventHandler(treeView_MouseClick);
                    treeView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseDoubleClick);
                    treeView.KeyDown += new KeyEventHandler(treeView_KeyDown);
                    treeView.AfterSelect += new TreeViewEventHandler(treeView_AfterSelect);
                    treeView.BeforeSelect += new TreeViewCancelEventHandler(treeView_BeforeSelect);
                    treeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(treeView_ItemDrag);
                    treeView.QueryContinueDrag += new QueryContinueDragEventHandler(treeView_QueryContinueDrag);
                    treeView.DragEnter += new System.Windows.Forms.DragEventHandler(treeView_DragEnter);
                    treeView.DragDrop += new System.Windows.Forms.DragEventHandler(treeView_DragDrop);
                    treeView.DragOver += new System.Windows.Forms.DragEventHandler(treeView_DragOver);
                    treeView.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(treeView_GiveFeedback);
                    treeView.DragLeave += new EventHandler(treeView_DragLeave);
                    treeView.BeforeLabelEdit += new NodeLabelEditEventHandler(treeView_BeforeLabelEdit);
                    treeView.AfterLabelEdit += new NodeLabelEditEventHandler(treeView_AfterLabelEdit);

                    // The handle is read here, which creates the native window so that the style
                    // calls below have a window to act on.
                    Explorer.SetWindowTheme(treeView.Handle, "EXPLORER", null);
                    // Turning off the native label tooltips leaves treeView_MouseMove as the only
                    // source of tooltips for truncated labels.
                    Explorer.SetWindowLong(treeView.Handle, GWL_STYLE, Explorer.GetWindowLong(treeView.Handle, GWL_STYLE) | TVS_NOTOOLTIPS);
                }

                // Moving the selection through -1 makes setting index 0 a real change, even when
                // the first tab was already selected.
                tabControl.SelectedIndex = -1;
                tabControl.SelectedIndex = 0;
                // Node action items follow the global ones and their separator.
                toolbarItems.AddRange(tsItems.ToArray());

                ProjectContext.Current.MainForm.ResumeLayout();
                FocusWebBrowser();
            }
        }

        /// <summary>
        /// Finishes a rename. A null label means the edit was abandoned, so the displayed text is
        /// restored; Page nodes show TextIdentifier and other nodes show Text.
        /// </summary>
        static void treeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e) {
            ExplorerNode node = (ExplorerNode)e.Node.Tag;
            MyTreeView treeView = (MyTreeView)e.Node.TreeView;
            if (e.Label == null) {
                treeView.LabelEdit = false;
                e.Node.Text = node.Name == "Page" ? node.TextIdentifier : node.Text;
                return;
            }
            string newText = e.Label.Trim();
            // The trimmed label is passed both as the path argument and as the logical path of the
            // rename command.
            int returnCode = ExecuteNodeSetAction(node.Controller, "rename", node.NodeSetPath, newText, node.NodeSetLogicalPath, newText);
            // A zero return means that no command succeeded, so the edit is cancelled and reopened
            // for the user to correct the name.
            if (returnCode == 0) {
                e.CancelEdit = true;
                e.Node.BeginEdit();
                return;
            }
            // The built-in commit is cancelled even on success, and the trimmed text is written
            // directly, so that the untrimmed label never appears.
            e.CancelEdit = true;
            treeView.LabelEdit = false;
            e.Node.Text = newText;
        }

        /// <summary>
        /// Allows editing only if the configuration defines a Rename action for this node's name,
        /// and shows the raw identifier as the editable text. The identifier is shown even when
        /// editing is refused.
        /// </summary>
        static void treeView_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e) {
            ExplorerNode actionNode = (ExplorerNode)e.Node.Tag;
            XPathNavigator action = SelectSingleNode(@"//e:node[@name='{0}']/e:actions/e:action[@name='Rename']", actionNode.Name);
            // The node name is formatted into the XPath, so the lookup depends on the name's exact
            // text.
            e.CancelEdit = action == null;
            e.Node.Text = actionNode.TextIdentifier;
        }

        /// <summary>
        /// Pressing Escape during a drag cancels it; without this handler the drag would use the
        /// default continuation behaviour.
        /// </summary>
        static void treeView_QueryContinueDrag(object sender, QueryContinueDragEventArgs e) {
            if (e.EscapePressed) {
                e.Action = DragAction.Cancel;
            }
        }

        /// <summary>
        /// Hides any tooltip first. A right click selects the node under the pointer and opens the
        /// context menu there, and a left click selects only in the special case below.
        /// </summary>
        static void treeView_MouseClick(object sender, MouseEventArgs e) {
            MyTreeView treeView = (MyTreeView)sender;
            ProjectContext.Current.MainForm.ToolTip.RemoveAll();

            if (e.Button == MouseButtons.Right) {
                TreeNode onNode = treeView.GetNodeAt(e.Location);
                // Right-clicking a node that is already part of the multi-selection sets
                // Inspecting, so that the following BeforeSelect keeps the selection intact.
                if (onNode != null && treeView.Selection.Contains(onNode)) {
                    Explorer.Inspecting = true;
                }
                treeView.SelectedNode = treeView.GetNodeAt(e.Location);
                treeView.ContextMenuStrip.Show(treeView, e.Location);
            }
            else {
                TreeNode clickedNode = treeView.GetNodeAt(e.Location);
                if (clickedNode != null) {
                    Rectangle rc = clickedNode.Bounds;
                    // Selects only when X is at or past the last pixel column of the label; for
                    // bounds starting at 20 with width 100, that means X ≥ 119.
                    if (e.Location.X >= rc.Left + rc.Width - 1) {
                        treeView.SelectedNode = clickedNode;
                    }
                }
            }
        }

        /// <summary>
        /// Unanchored substring test, so a name such as "CopyAll" also counts; clipboard actions
        /// get fixed titles and images and never get toolbar buttons.
        /// </summary>
        public static bool IsClipboardAction(string name) {
            return Regex.IsMatch(name, "Cut|Copy|Paste");
        }

        /// <summary>
        /// Also an unanchored substring test; hierarchy actions are titled by their names even
        /// without an argument, and only Delete gets an image.
        /// </summary>
        public static bool IsHierarchyAction(string name) {
            return Regex.IsMatch(name, "Rename|Delete|Clone");
        }

        /// <summary>
        /// Rebuilds the context menu each time it opens from the actions configured for the
        /// selected node's name, and cancels the opening when there is nothing to show.
        /// </summary>
        static void ContextMenuStrip_Opening(object sender, CancelEventArgs e) {
            // The clipboard is read before the old items are disposed; it decides whether Paste is
            // offered.
            string clipboardText = Clipboard.GetText();
            ContextMenuStrip contextMenu = (ContextMenuStrip)sender;
            // The images of the items of the last opening are loaded from files; they are released.
            ToolStripItem[] oldItems = new ToolStripItem[contextMenu.Items.Count];
            contextMenu.Items.CopyTo(oldItems, 0);
            contextMenu.Items.Clear();
            foreach (ToolStripItem old in oldItems) {
                if (old.Image != null)
                    old.Image.Dispose();
                old.Dispose();
            }
            TreeView treeView = ProjectContext.Current.MainForm.SelectedTreeView;
            if (treeView.SelectedNode == null)
                return;
            ExplorerNode selectedNode = (ExplorerNode)treeView.SelectedNode.Tag;
            // Paste needs clipboard text with a node-set header whose type the selected node
            // accepts, and the effects CanDrop reports must include the requested operation. For
            // example, a "move" header with only Copy allowed hides Paste.
            Match match = ClipboardNodeSetRegex.Match(clipboardText);
            DragDropEffects effect = DragDropEffects.None;
            bool canPaste = match.Success && selectedNode.CanDrop(match.Groups[2].Value, out effect);
            if (canPaste) {
                if (match.Groups[1].Value == "move" && (effect & DragDropEffects.Move) != DragDropEffects.Move)
                    canPaste = false;
                if (match.Groups[1].Value == "copy" && (effect & DragDropEffects.Copy) != DragDropEffects.Copy)
                    canPaste = false;
            }
            List<ToolStripItem> actionList = new List<ToolStripItem>();

            // Positions count every configured action, including a skipped Paste, so that they
            // line up with the toolbar numbering that ExplorerNode.ExecuteAction expects.
            int position = 1;
            // The '//' axis gathers actions from every node element with this name, anywhere in
            // the configuration.
            var actions = Select(@"//e:node[@name='{0}']/e:actions/e:action", selectedNode.Name);
            while (actions.MoveNext()) {
                string actionName = actions.Current.GetAttribute("name", string.Empty);
                bool isClipboardAction = IsClipboardAction(actionName);
                bool isHierarchyAction = IsHierarchyAction(actionName);

                // Paste is left out entirely when pasting is not possible, but it still consumes
                // its position number.
                if (actionName == "Paste" && !canPaste) {
                    position++;
                    continue;
                }

                string actionTitle = actions.Current.GetAttribute("text", string.Empty);
                string imageUrl = actions.Current.GetAttribute("imageUrl", string.Empty);
                string argument = actions.Current.GetAttribute("argument", string.Empty);
                string when = actions.Current.GetAttribute("when", string.Empty);

                if (string.IsNullOrEmpty(actionTitle)) {
                    // The preview setting chooses the title; the argument is forced to "Browse" so
                    // that the action becomes a menu item rather than a separator.
                    if (actionName == "Browse") {
                        string preview = (string)ProjectBuilder.Current.PreviewConfig["preview"];
                        if (string.IsNullOrEmpty(preview) || preview == "Browser")
                            actionTitle = "View in Browser";
                        else
                            actionTitle = "View in App";
                        argument = "Browse";
                    }
                    else {
                        actionTitle = "Open";
                        imageUrl = "Open.png";
                    }
                }

                // Clipboard and hierarchy actions are titled by their names, and for clipboard
                // actions the image name is derived from the action name, for example "Copy.png".
                if (isClipboardAction) {
                    imageUrl = actionName + ".png";
                    actionTitle = actionName;
                }
                else if (isHierarchyAction) {
                    actionTitle = actionName;
                    if (actionName == "Delete") {
                        imageUrl = "Delete.png";
                    }
                    else {
                        imageUrl = null;
                    }
                }


                // As on the toolbar, an ordinary action without an argument turns into a
                // separator.
                if (string.IsNullOrEmpty(argument) && !isClipboardAction && !isHierarchyAction) {
                    actionList.Add(new ToolStripSeparator());
                }
                else {
                    ToolStripMenuItem menu = new ToolStripMenuItem();
                    // Format lets the configured title include values of the selected node.
                    menu.Text = selectedNode.Format(actionTitle);
                    if (!string.IsNullOrEmpty(imageUrl)) {
                        imageUrl = ExplorerNode.GetPhysicalImageUrl(imageUrl);
                        menu.Image = Image.FromFile(Path.Combine(Explorer.ImageLibraryPath, imageUrl));
                    }
                    menu.Click += new EventHandler(button_Click);
                    // ShortcutKeyDisplayString only shows the key text; the keys themselves are
                    // handled in treeView_KeyDown.
                    switch (actionTitle) {
                        case "Open":
                            menu.ShortcutKeyDisplayString = "Enter";
                            break;
                        case "Cut":
                            menu.ShortcutKeyDisplayString = "Ctrl+X";
                            break;
                        case "Copy":
                            menu.ShortcutKeyDisplayString = "Ctrl+C";
                            break;
                        case "Paste":
                            menu.ShortcutKeyDisplayString = "Ctrl+V";
                            break;
                        case "Delete":
                            menu.ShortcutKeyDisplayString = "Del";
                            break;
                    }
                    actionList.Add(menu);
                }

                var item = actionList[actionList.Count - 1];
                // The tag holds {node name, position} for button_Click, and the position advances
                // for separators too.
                item.Tag = new object[] { selectedNode.Name, position++ };

                // The when expression is evaluated against the selected node; a false result hides
                // the item and also clears its text.
                if (!string.IsNullOrEmpty(when)) {
                    bool visible = selectedNode.EvaluateBoolean(when);
                    item.Visible = visible;
                    if (!visible)
                        item.Text = string.Empty;
                }
            }

            // Cancelling prevents an empty menu from appearing.
            if (actionList.Count == 0) {
                e.Cancel = true;
                return;
            }

            contextMenu.Items.AddRange(actionList.ToArray());
        }

        /// <summary>
        /// Dispatches clicks from both toolbar buttons and menu items by their tag. Tab-level tags
        /// run a tab action, and all other tags run the node's action at the given position.
        /// </summary>
        static void button_Click(object sender, EventArgs e) {
            ToolStripItem button = sender as ToolStripItem;
            if (button != null) {
                object[] array = (object[])button.Tag;
                // Only global tab buttons carry "Tab" as their first tag element, and the browser
                // is focused before their action runs.
                if (array[0].Equals("Tab")) {
                    FocusWebBrowser();
                    ExecuteAction((string)array[2], (string)array[3]);
                }
                else {
                    ExplorerNode.ExecuteAction((string)array[0], (int)array[1]);
                }
            }
        }

        /// <summary>
        /// Handles only "Navigate", which loads the argument relative to the browser's folder with
        /// empty _explorerNode and _ObjectTitle values; any other action name does nothing.
        /// </summary>
        private static void ExecuteAction(string action, string argument) {
            if (action == "Navigate") {
                string url = ExpandUrl(argument, string.Empty, string.Empty);
                ProjectContext.Current.MainForm.Browser.Navigate(url);
            }
        }

        /// <summary>
        /// Prepares the multi-selection for a drag and makes the dragged node the current one.
        /// Dragging is set first, so the SelectedNode assignment below passes through BeforeSelect
        /// without changing the selection.
        /// </summary>
        public static void StartDragging(TreeNode dragNode) {
            Dragging = true;
            MyTreeView tv = (MyTreeView)dragNode.TreeView;
            if (tv.Selection.Count > 0) {
                ExplorerNode selectedNode = (ExplorerNode)tv.Selection[0].Tag;
                ExplorerNode dragExplorerNode = (ExplorerNode)dragNode.Tag;
                // A multi-selection holds nodes of one kind only: dragging a node of a different
                // kind drops the selection, while a node of the same kind joins it and travels
                // along.
                if (dragExplorerNode.Name != selectedNode.Name) {
                    tv.ClearSelection();
                }
                else {
                    tv.AddToSelection(dragNode);
                }
            }

            tv.ShowSelectionHighlight();
            // Assigning SelectedNode raises BeforeSelect, which returns early because Dragging is
            // already true.
            tv.SelectedNode = dragNode;
        }

        /// <summary>
        /// Clears the drag flag and hides the selection highlight that StartDragging turned on.
        /// </summary>
        public static void StopDragging(TreeView treeView) {
            Dragging = false;
            ((MyTreeView)treeView).HideSelectionHighlight();
        }

        /// <summary>
        /// Emulates multi-selection on top of the single-selection tree. The order of the checks
        /// matters: the one-shot Inspecting skip comes first, then keyboard moves and drags pass
        /// through, and a pending After drop cancels exactly one selection change.
        /// </summary>
        static void treeView_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
            // Consuming the flag here makes it affect just one selection change.
            if (Inspecting) {
                Inspecting = false;
                return;
            }
            // Keyboard selection changes leave the multi-selection alone; Shift+arrow and
            // Ctrl+Space edit it in treeView_KeyDown instead.
            if (e.Action == TreeViewAction.ByKeyboard)
                return;
            if (Dragging) {
                return;
            }

            // A pending After drop action is reset and this selection change is cancelled.
            if (DropAction == DragDropAction.After) {
                DropAction = DragDropAction.None;
                e.Cancel = true;
                return;
            }

            MyTreeView treeView = (MyTreeView)e.Node.TreeView;
            TreeNode currentNode = treeView.SelectedNode;
            if (currentNode != null) {
                ExplorerNode selectedNode = (ExplorerNode)currentNode.Tag;
                ExplorerNode explorerNode = (ExplorerNode)e.Node.Tag;
                // Multi-selection only extends across nodes with the same ExplorerNode name as the
                // current node; clicking a node of another kind clears it.
                if (selectedNode.Name == explorerNode.Name) {
                    if (treeView.IsControlKeyPressed) {
                        if (treeView.Selection.Count == 0) {
                            treeView.AddToSelection(currentNode);
                            treeView.AddToSelection(e.Node);
                        }
                        else if (treeView.Selection.Contains(e.Node)) {
                            treeView.RemoveFromSelection(e.Node);
                            e.Cancel = true;
                        }
                        else {
                            treeView.AddToSelection(e.Node);
                        }
                    }
                    else if (treeView.IsShiftKeyPressed) {
                        // With Shift and an empty selection, both ends are added first, then
                        // SelectRange fills in the nodes between the current node and the clicked
                        // one.
                        if (treeView.Selection.Count == 0) {
                            treeView.AddToSelection(currentNode);
                            treeView.AddToSelection(e.Node);
                        }
                        if (treeView.Selection.Count > 0) {
                            treeView.SelectRange(currentNode, e.Node);
                        }
                    }
                    else {
                        // A plain click on a node of the same kind ends the multi-selection.
                        treeView.ClearSelection();
                    }
                }
                else {
                    treeView.ClearSelection();
                }
            }
            else {
                treeView.ClearSelection();
            }
        }

        /// <summary>
        /// Marks the toolbar as changed on every selection.
        /// </summary>
        static void treeView_AfterSelect(object sender, TreeViewEventArgs e) {
            ProjectContext.Current.MainForm.ToolStripHasChanged = true;
        }

        /// <summary>
        /// Clears the drop-target marker when the drag leaves this tree.
        /// </summary>
        static void treeView_DragLeave(object sender, System.EventArgs e) {
            MyTreeView treeView = (MyTreeView)sender;
            treeView.ClearLastDropNode();
        }

        /// <summary>
        /// Returns true when parent is node itself or one of its ancestors, walking up until the
        /// root passes. Dragging A onto A/B/C returns true through C, B, A, which forbids a drop
        /// into its own subtree.
        /// </summary>
        private static bool IsParentOfNode(TreeNode node, TreeNode parent) {
            while (true) {
                if (node == null)
                    return false;
                if (node == parent)
                    return true;
                node = node.Parent;
            }
        }

        /// <summary>
        /// Decides for each drag move whether and how the dragged node can land on the node under
        /// the pointer, and records the decision in DropAction for GiveFeedback and DragDrop.
        /// Non-node data is ignored except for the scrolling call at the end.
        /// </summary>
        static void treeView_DragOver(object sender, System.Windows.Forms.DragEventArgs e) {
            if (e.Data.GetDataPresent(typeof(TreeNode))) {
                // Resetting on every event means that a stale decision never survives a move to an
                // invalid spot.
                DropAction = DragDropAction.None;
                MyTreeView targetTree = (MyTreeView)sender;
                TreeNode selNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
                Point pt = targetTree.PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = targetTree.GetNodeAt(pt);
                // Members of the current multi-selection are never drop targets.
                if (targetNode != null && !targetTree.Selection.Contains(targetNode)) {
                    ExplorerNode selectedNode = (ExplorerNode)selNode.Tag;
                    ExplorerNode targetExplorerNode = (ExplorerNode)targetNode.Tag;
                    DragDropEffects effect;
                    // The target must accept the dragged node's kind and must not be the dragged
                    // node or inside its subtree.
                    if (targetExplorerNode.CanDrop(selectedNode, out effect) && !IsParentOfNode(targetNode, selNode)) {
                        targetTree.StartDragging(targetNode);
                        Rectangle rc = targetNode.Bounds;
                        // The drop area is the label rectangle widened to the left by
                        // NodeBoundsLeftGap, so that it also covers the space just before the
                        // label.
                        Rectangle dropArea = new Rectangle(targetNode.Bounds.X - ExplorerNode.NodeBoundsLeftGap, rc.Y, rc.Width + ExplorerNode.NodeBoundsLeftGap, rc.Height);
                        if (dropArea.Contains(pt) && targetNode != selNode) {
                            e.Effect = DragDropEffects.Move;
                            DropAction = DragDropAction.Move;
                            // KeyState bit 8 is the Ctrl key; holding it switches to a copy, but
                            // only when CanDrop allowed copying.
                            if ((e.KeyState & 8) != 0 && (effect & DragDropEffects.Copy) == DragDropEffects.Copy) {
                                e.Effect = DragDropEffects.Copy;
                                DropAction = DragDropAction.Copy;
                            }
                        }
                        else {
                            // Outside the drop area, a node of the same kind is placed before or
                            // after the target. Rectangle.Contains excludes the right edge, so
                            // with a right edge of 150, X ≥ 150 gives After and a point left of
                            // the area gives Before.
                            if (selectedNode.Name == targetExplorerNode.Name) {
                                // A different kind of node outside the area is still treated as a
                                // move into the target.
                                if (dropArea.Right < pt.X + 1) {
                                    DropAction = DragDropAction.After;
                                }
                                else {
                                    DropAction = DragDropAction.Before;
                                }
                            }
                            else {
                                DropAction = DragDropAction.Move;
                            }
                            e.Effect = DragDropEffects.Move;
                        }
                    }
                    else {
                        e.Effect = DragDropEffects.None;
                        targetTree.ClearLastDropNode();
                    }
                }
                else {
                    e.Effect = DragDropEffects.None;
                    targetTree.ClearLastDropNode();
                }
            }
            // Runs on every DragOver, including for data that is not a tree node.
            NativeInterop.Scroll((TreeView)sender);
        }

        /// <summary>
        /// Uses custom cursors to show before and after placement; the default cursors are used for
        /// moves and copies.
        /// </summary>
        static void treeView_GiveFeedback(object sender, GiveFeedbackEventArgs e) {
            if (DropAction == DragDropAction.Before) {
                e.UseDefaultCursors = false;
                Cursor.Current = Cursors.PanNE;
            }
            else if (DropAction == DragDropAction.After) {
                e.UseDefaultCursors = false;
                Cursor.Current = Cursors.PanSW;
            }
        }

        /// <summary>
        /// Carries out the drop decided in DragOver; the action name is DropAction lower-cased
        /// ("move", "copy", "before" or "after").
        /// </summary>
        static void treeView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {
            MyTreeView targetTree = (MyTreeView)sender;
            TreeNode selectedNode = (TreeNode)e.Data.GetData(typeof(TreeNode));
            Point pt = targetTree.PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = targetTree.GetNodeAt(pt);
            targetTree.ClearLastDropNode();
            if (targetNode != null) {
                List<TreeNode> selectedNodes = new List<TreeNode>();
                // The whole multi-selection is dropped when one exists; otherwise only the dragged
                // node is.
                if (targetTree.Selection.Count > 0)
                    selectedNodes.AddRange(targetTree.Selection);
                else
                    selectedNodes.Add(selectedNode);
                // Drops on empty space do nothing beyond clearing the marker.
                ExecuteNodeSetAction(DropAction.ToString().ToLower(), targetNode, selectedNodes);
            }
        }

        /// <summary>
        /// Collects the physical and logical node-set paths of the dropped nodes and runs the
        /// action against the target's controller and paths.
        /// </summary>
        public static void ExecuteNodeSetAction(string actionName, TreeNode target, List<TreeNode> nodes) {
            ExplorerNode targetExplorerNode = (ExplorerNode)target.Tag;
            // Operator precedence makes this "after", or a move onto a target that is not a Page
            // and has the same kind as the first node. The nodes are then processed last to first;
            // if each one is placed directly after the target, [A, B] ends up in the order T, A,
            // B.
            if (actionName == "after" || actionName == "move" && targetExplorerNode.Name != "Page" && targetExplorerNode.Name == ((ExplorerNode)nodes[0].Tag).Name)
                nodes.Reverse();

            List<string> paths = new List<string>();
            List<string> logicalPaths = new List<string>();
            foreach (TreeNode tn in nodes) {
                paths.Add(((ExplorerNode)tn.Tag).NodeSetPath);
                logicalPaths.Add(((ExplorerNode)tn.Tag).NodeSetLogicalPath);
            }
            ExecuteNodeSetAction(targetExplorerNode.Controller, actionName, targetExplorerNode.NodeSetPath, paths, targetExplorerNode.NodeSetLogicalPath, logicalPaths);
        }

        public static int ExecuteNodeSetAction(string controllerName, string actionName, string targetPath, string arguments, string logicalTargetPath, string logicalArguments) {
            var paths = new List<string>();
            paths.Add(arguments);
            List<string> logicalPaths = new List<string>();
            logicalPaths.Add(logicalArguments);
            return ExecuteNodeSetAction(controllerName, actionName, targetPath, paths, logicalTargetPath, logicalPaths);
        }

        /// <summary>
        /// Runs one NodeSet custom command per path and returns the sum of the return codes. If any
        /// command succeeded, it refreshes the affected parents through Refresh and may scroll the
        /// explorer into view. Zero means nothing succeeded, which AfterLabelEdit treats as a
        /// failed rename.
        /// </summary>
        public static int ExecuteNodeSetAction(string controllerName, string actionName, string targetPath, List<string> pathList, string logicalTargetPath, List<string> logicalPathList) {
            int result = 0;
            foreach (string path in pathList) {
                DesignerController controller = new DesignerController();
                ActionArgs args = new ActionArgs();
                args.Controller = controllerName;
                args.CommandName = "NodeSet";
                args.CommandArgument = NodeSet.ActionToString(actionName, targetPath, path);
                // A new controller is used for each path, while the ActionArgs object is filled
                // fresh for each command.
                int returnCode = controller.ExecuteCustomCommand(args, null, XPathOperationYield.NodeSet);
                // A follow-up node set left by the command runs against the "Pages" controller
                // only when the command returned a positive code. It is cleared in every case, so
                // that it cannot carry over to the next path.
                if (!string.IsNullOrEmpty(NodeSet.FollowupNodeSet)) {
                    if (returnCode > 0) {
                        DesignerController followupController = new DesignerController();
                        args.Controller = "Pages";
                        args.CommandName = "NodeSet";
                        args.CommandArgument = NodeSet.FollowupNodeSet;
                        followupController.ExecuteCustomCommand(args, null, XPathOperationYield.NodeSet);
                    }
                    NodeSet.FollowupNodeSet = null;
                }
                result += returnCode;
            }

            // Everything below runs only when at least one command succeeded.
            if (result > 0) {

                // Only the first path's segments decide how many paths are refreshed.
                string[] pathElements = pathList[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The regex is anchored, so only these exact action names set the static flag.
                RequiresFocus = Regex.IsMatch(actionName, @"^(move|copy|after|before|rename|configure)$");
                // Taking a local copy before the Refresh calls below keeps the scrolling decision
                // independent of later changes to the static flag.
                bool focus = RequiresFocus;

                // If the first path has more than two segments and its next-to-last segment is
                // "page" or "container", only that one path is refreshed; for "a/page/p1", segment
                // 1 is "page", so the count is 1. Otherwise every path is refreshed, and
                // logicalPathList must be at least as long as pathList.
                int nodeCount = pathElements.Length > 2 && Regex.IsMatch(pathElements[pathElements.Length - 2], "^(page|container)$") ? 1 : pathList.Count;
                List<string> nodesToRefresh = new List<string>();
                for (int i = 0; i < nodeCount; i++) {
                    string logicalPath = logicalPathList[i];

                    // When no logical path was given, the physical path is used to find the
                    // parent.
                    if (string.IsNullOrEmpty(logicalPath))
                        logicalPath = pathList[i];

                    string parentPath = NodeSet.PathOfParent(logicalPath);
                    // Paths that share a parent trigger only one Refresh. The target's parent is
                    // recorded on the first pass, so later paths under the same parent as the
                    // target are not refreshed again.
                    if (!nodesToRefresh.Contains(parentPath)) {
                        nodesToRefresh.Add(parentPath);
                        if (i == 0) {
                            nodesToRefresh.Add(NodeSet.PathOfParent(string.IsNullOrEmpty(logicalTargetPath) ? targetPath : logicalTargetPath));
                        }
                        // The descriptor passes the target as NodeSetPath1 and the moved or
                        // renamed path as NodeSetPath2; monitor tests and {NodeSet…} tokens in
                        // DoReplaceSyncToken read these keys.
                        Explorer.Refresh(string.Format(";Controller:{0};CommandName:NodeSet;CommandArgument:{1};NodeSetPath1:{2};NodeSetPath2:{3};NodeSetLogicalPath1:{4};NodeSetLogicalPath2:{5};", controllerName, actionName, targetPath, pathList[i], logicalTargetPath, logicalPathList[i]));
                    }
                }

                // Uses the local copy taken before the refreshes.
                if (focus)
                    ProjectContext.Current.ScrollExplorerIntoView();
            }

            return result;
        }

        /// <summary>
        /// Starts the drag with the dragged node as its data. DoDragDrop blocks until the drop ends
        /// or is cancelled, so StopDragging runs only afterwards.
        /// </summary>
        static void treeView_ItemDrag(object sender, ItemDragEventArgs e) {
            TreeNode dragNode = (TreeNode)e.Item;

            MyTreeView treeView = (MyTreeView)dragNode.TreeView;

            StartDragging(dragNode);
            // Copy, link and scroll are offered as well; DragOver narrows the effect for each
            // position.
            treeView.DoDragDrop(e.Item, DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Scroll);
            StopDragging(treeView);
            Dragging = false;
        }

        /// <summary>
        /// Nothing is decided on entry; DragOver sets the effect on every move.
        /// </summary>
        static void treeView_DragEnter(object sender, System.Windows.Forms.DragEventArgs e) {
        }

        public static void FocusWebBrowser() {
            ProjectContext.Current.MainForm.Browser.Document.Focus();
        }

        public static void FocusExplorer() {
            ProjectContext.Current.MainForm.FocusExplorer();
        }

        /// <summary>
        /// Starts editing the node's raw identifier with label editing turned on for this one edit;
        /// AfterLabelEdit turns it off again. Any multi-selection is cleared first.
        /// </summary>
        public static void BeginLabelEdit(TreeNode node) {
            ExplorerNode selectedNode = (ExplorerNode)node.Tag;
            node.Text = selectedNode.TextIdentifier;
            MyTreeView treeView = (MyTreeView)node.TreeView;
            treeView.ClearAllSelections();
            treeView.LabelEdit = true;
            node.BeginEdit();
        }

        /// <summary>
        /// Global shortcuts are handled first and need no selected node: F4 returns focus to the
        /// browser, Ctrl+comma or Ctrl+F opens navigation, and Ctrl+period synchronizes with the
        /// designer. Node shortcuts follow.
        /// </summary>
        static void treeView_KeyDown(object sender, KeyEventArgs e) {
            MyTreeView treeView = (MyTreeView)sender;
            TreeNode selectedNode = treeView.SelectedNode;

            if (e.KeyCode == Keys.F4) {
                FocusWebBrowser();
                e.Handled = true;
                return;
            }

            if (e.Control && (e.KeyCode == Keys.Oemcomma || e.KeyCode == Keys.F)) {
                e.Handled = true;
                ProjectContext.Current.MainForm.NavigateTo();
                return;
            }

            if (e.Control && e.KeyCode == Keys.OemPeriod) {
                e.Handled = true;
                ProjectContext.Current.MainForm.SynchronizeWithDesigner();
                return;
            }

            // Every remaining shortcut acts on the selected node and does nothing when no node is
            // selected.
            if (selectedNode != null) {
                ExplorerNode explorerNode = (ExplorerNode)selectedNode.Tag;

                // Enter ends any multi-selection and runs the node's default action; the key press
                // is suppressed so that the tree does not process it further.
                if (e.KeyCode == Keys.Return) {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    treeView.ClearSelection();
                    ExplorerNode.ExecuteAction(selectedNode);
                    return;
                }

                // F2 is handled only when the node supports Rename; otherwise it is left unhandled
                // and continues to the tree.
                if (e.KeyCode == Keys.F2) {
                    if (explorerNode.SupportsAction("Rename")) {
                        BeginLabelEdit(selectedNode);
                        e.Handled = true;
                        return;
                    }
                }
                else if (e.KeyCode == Keys.F10 && e.Shift) {
                    // Shift+F10 opens the context menu just under the node's left edge, which
                    // includes the NodeBoundsLeftGap area, as a right click would.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    treeView.ContextMenuStrip.Show(treeView, new Point(selectedNode.Bounds.X - ExplorerNode.NodeBoundsLeftGap, selectedNode.Bounds.Y + selectedNode.Bounds.Height), ToolStripDropDownDirection.BelowRight);
                    treeView.ContextMenuStrip.Show();
                    return;
                }
                else if ((e.KeyCode == Keys.Space && e.Control) || ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && e.Shift)) {
                    // Ctrl+Space and Shift+Up/Down toggle the current node's membership in the
                    // multi-selection; Handled stays false, so the arrow keys keep their normal
                    // movement.
                    if (treeView.Selection.Contains(selectedNode))
                        treeView.RemoveFromSelection(selectedNode);
                    else
                        treeView.AddToSelection(selectedNode);
                    return;
                }
                else if (e.KeyCode == Keys.X && e.Control) {
                    // Ctrl+X, Ctrl+C, Ctrl+V and Delete are delegated to the node's clipboard and
                    // delete operations and are suppressed here.
                    explorerNode.CutToClipboard(selectedNode);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.C && e.Control) {
                    explorerNode.CopyToClipboard(selectedNode);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.V && e.Control) {
                    explorerNode.PasteFromClipboard(selectedNode);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.Delete) {
                    explorerNode.Delete(selectedNode);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the node's default action on a double click within the label and the left gap
        /// before it. Double clicks elsewhere on the row do nothing, and any multi-selection is
        /// cleared before the action runs.
        /// </summary>
        static void treeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e) {
            MyTreeView treeView = (MyTreeView)sender;
            Rectangle rc = new Rectangle(e.Node.Bounds.X - ExplorerNode.NodeBoundsLeftGap, e.Node.Bounds.Y, e.Node.Bounds.Width + ExplorerNode.NodeBoundsLeftGap, e.Node.Bounds.Height);
            if (rc.Contains(e.Location)) {
                treeView.ClearSelection();
                ExplorerNode.ExecuteAction(e.Node);
            }
        }

        /// <summary>
        /// Emulates tooltips for labels that do not fit the visible tree area, and applies the
        /// click state that MyTreeView records. The early returns mean that a pending first click
        /// or a click on a tooltip stops the tooltip logic for that move.
        /// </summary>
        static void treeView_MouseMove(object sender, MouseEventArgs e) {
            ToolTip tt = ProjectContext.Current.MainForm.ToolTip;

            MyTreeView treeView = sender as MyTreeView;
            // ClickedOnce holds the ticks of a first click; within the system double-click time
            // only the hovered node's path is recorded. With a 500 ms limit, a move 300 ms after
            // the click is recorded, while a move 600 ms after clears the state.
            if (treeView.ClickedOnce != 0) {
                if (TimeSpan.FromTicks(DateTime.Now.Ticks - treeView.ClickedOnce).TotalMilliseconds < SystemInformation.DoubleClickTime) {
                    TreeNode hoverNode = treeView.GetNodeAt(e.X, e.Y);
                    if (hoverNode != null)
                        treeView.ClickedOncePath = hoverNode.FullPath;
                    return;
                }
                else {
                    treeView.ClickedOnce = 0;
                    treeView.ClickedOncePath = null;
                }
            }

            // A click that landed on a shown tooltip runs the action of the node under the pointer
            // when its text is the last tooltip text. The flag is reset either way.
            if (treeView.ClickOnToolTip) {
                TreeNode hoverNode = treeView.GetNodeAt(e.X, e.Y);
                if (hoverNode != null && hoverNode.Text == treeView.LastToolTip) {
                    if (hoverNode.Bounds.Contains(e.Location)) {
                        ExplorerNode.ExecuteAction(hoverNode);
                        treeView.ClickOnToolTip = false;
                        return;
                    }
                }
                treeView.ClickOnToolTip = false;
                return;
            }
            TreeNode node = treeView.GetNodeAt(e.X, e.Y);
            // MustLooseFocus suppresses tooltips; when it is set, the else branch below resets it
            // and hands focus to the browser.
            if (node != null && !treeView.MustLooseFocus) {
                Rectangle visibleArea = treeView.Bounds;
                // When the style has the vertical scrollbar bit, the scrollbar's width is removed
                // from the visible area, because labels under it are hidden too.
                int style = GetWindowLong(treeView.Handle, GWL_STYLE);

                if ((style & WS_VSCROLL) != 0) {
                    visibleArea.Size = new Size(visibleArea.Width - SystemInformation.VerticalScrollBarWidth, visibleArea.Height);
                }

                Rectangle rc = node.Bounds;
                Rectangle hoverArea = new Rectangle(rc.Left - ExplorerNode.NodeBoundsLeftGap, rc.Top, rc.Width + ExplorerNode.NodeBoundsLeftGap, rc.Height);
                // A tooltip appears only when the label is not fully inside the visible area and
                // the pointer is over the label or its left gap.
                if (!visibleArea.Contains(node.Bounds) && hoverArea.Contains(e.Location)) {
                    string s = tt.GetToolTip(treeView);
                    if (node.Text != s) {
                        Rectangle screenRc = treeView.RectangleToScreen(rc);
                        // The tooltip sits 4 pixels left of the label, or further left by the
                        // amount the label extends past the screen's right edge; a right edge of
                        // 1990 on a screen ending at 1920 gives an offset of 70.
                        int offset = 4;
                        Rectangle screenBounds = Screen.GetBounds(treeView);
                        if (screenRc.Right > screenBounds.Right) {
                            offset = screenRc.Right - screenBounds.Right;
                        }
                        tt.Show(node.Text, treeView, new Point(rc.Left - offset, rc.Y - 1));
                    }
                }
                else {
                    tt.SetToolTip(treeView, string.Empty);
                }
            }
            else {
                tt.SetToolTip(treeView, string.Empty);
                // Leaving the nodes, or a pending MustLooseFocus, clears the tooltip; the focus
                // flag is reset once it has been used.
                if (treeView.MustLooseFocus) {
                    treeView.MustLooseFocus = false;
                    FocusWebBrowser();
                }
            }

            // A recorded double click also hands focus back to the browser.
            if (treeView.ClickedTwice) {
                treeView.ClickedTwice = false;
                FocusWebBrowser();
            }
        }

        /// <summary>
        /// Fills children on demand: nodes that are not initialized lose any existing children
        /// before ExplorerNode.Initialize builds the real ones.
        /// </summary>
        static void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e) {
            if (!ExplorerNode.IsInitialized(e.Node)) {
                e.Node.Nodes.Clear();
                ExplorerNode.Initialize(e.Node);
            }
        }

        /// <summary>
        /// The xpath is a composite format string filled from args, so literal braces in an
        /// expression must be doubled.
        /// </summary>
        public static XPathNavigator SelectSingleNode(string xpath, params object[] args) {
            return SelectSingleNode(null, xpath, args);
        }

        /// <summary>
        /// A null navigator means the configuration root. Going through Configuration also
        /// guarantees that NamespaceManager exists before the prefix "e" is resolved.
        /// </summary>
        public static XPathNavigator SelectSingleNode(XPathNavigator navigator, string xpath, params object[] args) {
            if (navigator == null)
                navigator = Explorer.Configuration;
            return navigator.SelectSingleNode(string.Format(xpath, args), NamespaceManager);
        }

        public static XPathNodeIterator Select(string xpath, params object[] args) {
            return Select(null, xpath, args);
        }

        /// <summary>
        /// Same format-then-query rule as SelectSingleNode, returning an iterator that must be
        /// advanced with MoveNext before Current is read.
        /// </summary>
        public static XPathNodeIterator Select(XPathNavigator navigator, string xpath, params object[] args) {
            if (navigator == null)
                navigator = Explorer.Configuration;
            return navigator.Select(string.Format(xpath, args), NamespaceManager);
        }

        /// <summary>
        /// Populates the currently selected tab, and only if it has not been populated yet.
        /// </summary>
        public static void PopulateTab(TabControl tabControl) {
            PopulateTab(tabControl, tabControl.SelectedIndex);
        }

        public static void PopulateTab(TabControl tabControl, int tabIndex) {
            PopulateTab(tabControl, tabIndex, false);
        }

        /// <summary>
        /// Fills a tab's tree with the top-level e:node entries of the matching e:tab, using
        /// UseWaitCursor as the "needs population" marker. With force, the marker is set again and
        /// the existing nodes are discarded first.
        /// </summary>
        public static void PopulateTab(TabControl tabControl, int tabIndex, bool force) {
            TabPage page = tabControl.TabPages[tabIndex];
            if (force) {
                page.UseWaitCursor = true;
            }
            // Once cleared, the marker makes repeated calls cheap no-ops until a forced refresh.
            if (!page.UseWaitCursor)
                return;
            page.UseWaitCursor = false;
            // Relies on Initialize having added the tree as the page's first control.
            TreeView treeView = (TreeView)page.Controls[0];
            if (force)
                treeView.Nodes.Clear();

            // XPath positions start at 1 while tab indices start at 0, so tab 0 maps to e:tab[1].
            var nodes = Select(SelectSingleNode("e:tabs/e:tab[{0}]", tabIndex + 1), "e:node");
            while (nodes.MoveNext()) {
                ExplorerNode.Initialize(nodes.Current, treeView, null, treeView.Nodes);
            }
        }

        /// <summary>
        /// Selects the tree node that corresponds to a designer location. If the designer reports
        /// selected key values, they replace the given URL as "Designer&amp;{keys}&amp;Designer".
        /// Every e:match rule is tried, and within one rule only the first e:when whose regex
        /// matches is used.
        /// </summary>
        internal static void Synchronize(string url) {
            if (!string.IsNullOrEmpty(ProjectContext.Current.LastSelectedKeyValues)) {
                url = string.Format("Designer&{0}&Designer", ProjectContext.Current.LastSelectedKeyValues);
            }

            // The break below leaves only the inner loop, so later e:match elements can also match
            // and select a node afterwards.
            var matches = Select("/e:explorer/e:tabs//e:match");
            while (matches.MoveNext()) {
                SelectSingleNode(matches.Current, "ancestor::e:node[1]").GetAttribute("name", string.Empty);

                var actions = Select(matches.Current, "e:when");
                while (actions.MoveNext()) {
                    var anAction = actions.Current;
                    string match = anAction.GetAttribute("test", string.Empty);
                    string candidateUrl = anAction.GetAttribute("url", string.Empty);
                    // The test attribute is an unanchored regex, and the url attribute is a
                    // template filled from the URL by FormatUrlArguments.
                    if (Regex.IsMatch(url, match)) {
                        candidateUrl = FormatUrlArguments(url, candidateUrl);
                        BeginUpdate();
                        TreeNode found = ExplorerNode.SelectTreeViewNode(candidateUrl, true, true);
                        if (found != null) {
                            ((MyTreeView)found.TreeView).ClearSelection();
                            // Inspecting makes the selection caused by Focus skip the
                            // multi-selection handling once, after the selection has been cleared.
                            Inspecting = true;
                            ExplorerNode.Focus(found);
                        }
                        EndUpdate();
                        FocusWebBrowser();
                        FocusExplorer();
                        // The browser is focused before the explorer, so the explorer ends up with
                        // the keyboard focus.
                        break;
                    }
                }
            }
            ProjectContext.Current.MainForm.ToolStripHasChanged = true;
        }

        /// <summary>
        /// Finds the node for a URL, expanding along the way, then focuses it and runs its default
        /// action. Painting is paused around the search, and the return value tells whether a node
        /// was found.
        /// </summary>
        public static bool NavigateTo(string url) {
            bool result = false;
            BeginUpdate();
            TreeNode found = ExplorerNode.SelectTreeViewNode(url, true, true);
            if (found != null) {
                result = true;
                ExplorerNode.Focus(found);
                ExplorerNode.ExecuteAction(found);
            }
            EndUpdate();
            FocusWebBrowser();
            FocusExplorer();
            return result;
        }

        /// <summary>
        /// Begin and end calls must come in pairs: ending restores the scroll positions saved by
        /// beginning.
        /// </summary>
        public static void BeginUpdate() {
            BeginEndUpdate(true);
        }

        public static void EndUpdate() {
            BeginEndUpdate(false);
        }

        /// <summary>
        /// Applies the update state to every MyTreeView found inside the main tab control.
        /// </summary>
        static void BeginEndUpdate(bool begin) {
            TabControl tabControl = ProjectContext.Current.MainForm.TabControl;
            BeginEndUpdate(begin, tabControl.Controls);
        }

        /// <summary>
        /// Recurses through nested controls until it reaches tree views; the children of a
        /// MyTreeView are not searched. The end branch undoes the begin steps in reverse order.
        /// </summary>
        private static void BeginEndUpdate(bool begin, Control.ControlCollection controls) {
            foreach (Control control in controls) {
                MyTreeView treeView = control as MyTreeView;
                if (treeView != null) {
                    // Scroll positions are saved before BeginUpdate so that EndUpdate can restore
                    // them once the tree has been rebuilt.
                    if (begin) {
                        treeView.StopPainting = true;
                        treeView.SaveScrollPos();
                        treeView.BeginUpdate();
                    }
                    else {
                        treeView.EndUpdate();
                        treeView.RestoreScrollPos();
                        treeView.StopPainting = false;
                    }
                }
                else {
                    BeginEndUpdate(begin, control.Controls);
                }
            }
        }

        /// <summary>
        /// Returns the Page node that holds the Pages tree's current selection, or null. Walks
        /// upward past nodes that are not pages and past pages whose Url key is "about:blank".
        /// </summary>
        public static ExplorerNode CurrentPageNode {
            get {
                TreeView treeView = ProjectContext.Current.MainForm.PagesTreeView;
                if (treeView == null) {
                    return null;
                }
                TreeNode pageNode = treeView.SelectedNode;
                // The walk stops at a node with no Tag; its null Tag is then returned as the
                // result.
                while (pageNode != null && (pageNode.Tag != null && (((ExplorerNode)pageNode.Tag).Name != "Page" || Convert.ToString(((ExplorerNode)pageNode.Tag).Key["Url"]) == "about:blank"))) {
                    pageNode = pageNode.Parent;
                }
                if (pageNode != null) {
                    return (ExplorerNode)pageNode.Tag;
                }
                return null;
            }
        }

        /// <summary>
        /// Reacts to a command descriptor string. The first e:monitor/e:when whose unanchored test
        /// regex matches the descriptor runs all of its e:perform steps. The steps can synchronize
        /// with the designer, navigate the browser, rebuild parts of a tree, or expand, activate or
        /// reveal nodes, and the found nodes are focused and scrolled into view afterwards.
        /// </summary>
        public static void Refresh(string url) {
            string currentUrl = ProjectContext.Current.MainForm.Browser.Url.LocalPath;

            var monitors = Select("/e:explorer/e:monitor/e:when");
            TreeNode scrollIntoViewNode = null;
            while (monitors.MoveNext()) {
                var monitor = monitors.Current;
                string match = monitor.GetAttribute("test", string.Empty);
                // The break at the end of this block means that at most one monitor rule runs per
                // call, in document order.
                if (Regex.IsMatch(url, match, RegexOptions.Compiled)) {
                    bool focus = false;
                    List<TreeNode> focusNodes = new List<TreeNode>();
                    BeginUpdate();
                    // Each perform step's url is a template filled from the descriptor by
                    // FormatUrlArguments.
                    var actions = Select(monitor, "e:perform");
                    while (actions.MoveNext()) {
                        var anAction = actions.Current;
                        string action = anAction.GetAttribute("action", string.Empty);
                        string targetUrl = anAction.GetAttribute("url", string.Empty);

                        targetUrl = FormatUrlArguments(url, targetUrl);

                        // The selected tree's multi-selections are cleared before each step.
                        TreeView treeView = ProjectContext.Current.MainForm.SelectedTreeView;
                        ((MyTreeView)treeView).ClearAllSelections();
                        if (action == "Sync") {
                            ProjectContext.Current.MainForm.SynchronizeWithDesigner();
                        }
                        else if (action == "Navigate") {
                            // Navigate targets are relative to the browser's current folder, using
                            // the same prefix rule as ExpandUrl. The stored navigation history is
                            // reset to an empty quoted string first.
                            targetUrl = Regex.Match(ProjectContext.Current.MainForm.Browser.Url.ToString(), @"(.+?)\w+\.htm?")
                                .Groups[1].Value + targetUrl;
                            ProjectContext.Current.SetProperty("_navigationHistory", "\"\"");
                            ProjectContext.Current.MainForm.Browser.Navigate(targetUrl);
                        }
                        else if (action == "Refresh") {
                            if (!RefreshPage(targetUrl)) {
                                List<TreeNode> foundNodes = new List<TreeNode>();
                                ExplorerNode.SelectTreeViewNodes(targetUrl, false, false, false, foundNodes);
                                foreach (var foundNode in foundNodes) {
                                    if (foundNode.TreeView == treeView || ExplorerNode.IsInitialized(foundNode)) {
                                        List<string> expandedNodes = new List<string>();
                                        List<string> collapsedNodes = new List<string>();
                                        // Expansion state is recorded before ExplorerNode.Refresh
                                        // rebuilds the node and is replayed afterwards only when
                                        // something had been expanded.
                                        IterateExpandedNodes(foundNode, expandedNodes, collapsedNodes, false);
                                        ExplorerNode.Refresh(foundNode);
                                        if (expandedNodes.Count > 0) {
                                            IterateExpandedNodes(foundNode, expandedNodes, collapsedNodes, true);
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            // Any other action locates the node by URL, and the node is accepted
                            // only if its kind equals the URL's next-to-last segment; a target
                            // ending in "X/b" requires the name "X".
                            TreeNode found = ExplorerNode.SelectTreeViewNode(targetUrl, true, true, true);
                            string[] pathNameElements = targetUrl.Split(new char[] { '/' });
                            if (found != null && ((ExplorerNode)found.Tag).Name == pathNameElements[pathNameElements.Length - 2]) {
                                focusNodes.Add(found);
                                if (action == "Expand") {
                                    found.Expand();
                                }
                                else if (action == "Activate" && !focus && !Regex.IsMatch(url, "View:grid1")) {
                                    // Only the first Activate acts, and none acts for grid1 views.
                                    // If the browser's _returnController differs from the
                                    // descriptor's Controller, the node's action runs. If they are
                                    // equal and the last node-set action was a rename, the browser
                                    // goes back. Otherwise the node is only scrolled into view.
                                    focus = true;

                                    var returnControllerMatch = Regex.Match(currentUrl, "_returnController=(\\w+)");
                                    var newControllerMatch = Regex.Match(url, "Controller:(\\w+)");
                                    bool newControllerActionMatches = returnControllerMatch.Success && returnControllerMatch.Groups[1].Value == newControllerMatch.Groups[1].Value;

                                    if (!newControllerActionMatches) {
                                        ExplorerNode.ExecuteAction(found);
                                    }
                                    else if (!string.IsNullOrEmpty(NodeSet.LastAction) && NodeSet.LastAction.StartsWith("rename") && newControllerActionMatches) {
                                        ProjectContext.Current.MainForm.Browser.GoBack();
                                    }
                                    else {
                                        scrollIntoViewNode = found;
                                    }
                                }
                                else {
                                    scrollIntoViewNode = found;
                                }

                            }
                        }
                    }

                    // Nodes in the selected tree are focused as active and the others passively;
                    // if none is in the selected tree, the first found node is focused normally.
                    TreeNode focusedNode = null;
                    foreach (var node in focusNodes) {
                        bool focused = node.TreeView == ProjectContext.Current.MainForm.SelectedTreeView;
                        ExplorerNode.Focus(node, focused);
                        if (focused) focusedNode = node;
                    }
                    if (focusedNode == null && focusNodes.Count > 0) {
                        focusedNode = focusNodes[0];
                        ExplorerNode.Focus(focusedNode);
                    }
                    EndUpdate();

                    if (focusedNode != null) {
                        // Inserts, updates and deletes from grid1 reveal the node without the
                        // save-and-restore scrolling used in the other cases.
                        bool scroll = !Regex.IsMatch(url, @"View:grid1;CommandName:(Insert|Update|Delete)");
                        MyTreeView mtv = (MyTreeView)focusedNode.TreeView;
                        mtv.BeginUpdate();
                        if (scroll) {
                            mtv.SaveScrollPos();
                            focusedNode.EnsureVisible();
                        }
                        else {
                            mtv.EnsureVisible(focusedNode);
                        }
                        if (scroll) {
                            mtv.RestoreScrollPos(true);
                        }
                        mtv.EndUpdate();
                    }
                    // Nodes found but not activated are scrolled into view only when they are
                    // currently off screen.
                    if (scrollIntoViewNode != null && !scrollIntoViewNode.IsVisible) {
                        scrollIntoViewNode.EnsureVisible();
                    }
                    break;
                }
            }
        }

        private static bool RefreshPage(string url) {
            var match = Regex.Match(url, @"^tab://(\w+)$", RegexOptions.Compiled);
            if (match.Success) {
                var tabControl = ProjectContext.Current.MainForm.TabControl;
                var tabName = match.Groups[1].Value;
                int tabIndex = 0;
                // The tab index counts e:tab elements in configuration order, which is the order
                // in which Initialize added the pages.
                var tabs = Explorer.Select("e:tabs/e:tab");
                while (tabs.MoveNext()) {
                    string name = tabs.Current.GetAttribute("name", string.Empty);
                    if (name == tabName) {

                        var treeView = (TreeView)tabControl.TabPages[tabIndex].Controls[0];
                        // A tree without nodes was never populated and is left for PopulateTab to
                        // fill when it is opened.
                        if (treeView.Nodes.Count <= 0)
                            break;

                        List<string> expandedNodes = new List<string>();
                        List<string> collapsedNodes = new List<string>();
                        foreach (TreeNode rootNode in treeView.Nodes) {
                            Explorer.IterateExpandedNodes(rootNode, expandedNodes, collapsedNodes, false);
                        }

                        // The forced repopulation replaces all root nodes, so the state recorded
                        // by FullPath above is replayed onto the new nodes.
                        Explorer.PopulateTab(tabControl, tabIndex, true);

                        foreach (TreeNode rootNode in treeView.Nodes) {
                            Explorer.IterateExpandedNodes(rootNode, expandedNodes, collapsedNodes, true);
                        }
                        break;
                    }
                    tabIndex++;
                }
            }

            return match.Success;
        }

        /// <summary>
        /// In recording mode, collects the FullPath of every expanded node, descending only through
        /// expanded nodes, and of every initialized collapsed node. In restore mode, expands the
        /// recorded paths and collapses nodes recorded as collapsed that came back expanded.
        /// </summary>
        private static void IterateExpandedNodes(TreeNode node, List<string> expandedNodes, List<string> collapsedNodes, bool restoreState) {
            if (restoreState) {
                string path = node.FullPath;
                // Each restored path is removed from the list, so two siblings with identical text
                // consume one entry each; a node whose text changed no longer matches its recorded
                // path.
                int index = expandedNodes.IndexOf(path);
                if (index >= 0) {
                    node.Expand();
                    expandedNodes.RemoveAt(index);
                    foreach (TreeNode childNode in node.Nodes) {
                        IterateExpandedNodes(childNode, expandedNodes, collapsedNodes, true);
                    }
                }
                // Runs even for nodes whose path was not in the expanded list, so nodes that come
                // back expanded by default are collapsed again.
                if (node.IsExpanded && collapsedNodes.Contains(path))
                    node.Collapse();
            }
            else {
                if (node.IsExpanded) {
                    expandedNodes.Add(node.FullPath);
                    foreach (TreeNode childNode in node.Nodes) {
                        IterateExpandedNodes(childNode, expandedNodes, collapsedNodes, false);
                    }
                }
                else {
                    // Only initialized nodes are recorded as collapsed; nodes whose children were
                    // never built are left alone.
                    if (!node.IsExpanded && ExplorerNode.IsInitialized(node))
                        collapsedNodes.Add(node.FullPath);
                }
            }
        }

        /// <summary>
        /// Checks whether the node has the kind of the last element of path, the desired node. If
        /// not, it drops every path element up to and including the first one of the node's kind
        /// and drills down the rest. For example, path [Tab, Folder, Item] from a Folder node keeps
        /// only [Item]. The list is modified in place.
        /// </summary>
        private static TreeNode EnsureCorrectNode(TreeNode node, List<TreeNode> path) {
            if (path.Count > 0) {
                ExplorerNode current = (ExplorerNode)node.Tag;
                ExplorerNode desired = (ExplorerNode)path[path.Count - 1].Tag;
                // When the node already has the desired kind, or no path element shares its kind,
                // the node is returned unchanged.
                if (current.Name != desired.Name) {
                    foreach (TreeNode pathElement in path) {
                        if (((ExplorerNode)pathElement.Tag).Name == current.Name) {
                            path.RemoveRange(0, path.IndexOf(pathElement) + 1);
                            node = DrillDownThePath(node, path);
                            break;
                        }
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Expands the node and descends to the child that matches the first remaining path element
        /// by kind and text, repeating until the path is used up or no child matches. The deepest
        /// node reached is returned, and the matched elements are removed from path.
        /// </summary>
        private static TreeNode DrillDownThePath(TreeNode node, List<TreeNode> path) {
            if (path.Count == 0)
                return node;

            // Expanding first triggers BeforeExpand, so lazily built children exist before they
            // are searched.
            node.Expand();

            TreeNode pathElement = path[0];
            ExplorerNode pathItemNode = (ExplorerNode)pathElement.Tag;
            foreach (TreeNode subNode in node.Nodes) {
                // Both the node kind and the displayed text must match; the first matching child
                // wins.
                if (((ExplorerNode)subNode.Tag).Name == pathItemNode.Name && subNode.Text == pathElement.Text) {
                    path.RemoveAt(0);
                    node = DrillDownThePath(subNode, path);
                    break;
                }
            }

            return node;
        }

        /// <summary>
        /// Replaces "{Name}" and "{Scope.Name}" tokens in a template with values taken from the
        /// descriptor string. The URL is parked in _currentUrl for the callback, so calls must not
        /// overlap.
        /// </summary>
        private static string FormatUrlArguments(string url, string argument) {
            _currentUrl = url;
            return Regex.Replace(argument, @"\{((?'Scope'\w+)\.)?(?'Name'\w+)\}", new MatchEvaluator(DoReplaceSyncToken));
        }

        /// <summary>
        /// Resolves one token. OldValue and NewValue read field changes, Value prefers the new
        /// value over the old one, NodeSet scopes read node-set data, and no scope, "Url" or any
        /// other scope reads a "name=value" pair.
        /// </summary>
        private static string DoReplaceSyncToken(Match m) {
            string url = _currentUrl;
            string scope = m.Groups["Scope"].Value;


            string name = m.Groups["Name"].Value;
            // A "Url" scope is treated the same as no scope and falls through to the name=value
            // lookup at the end.
            if (!string.IsNullOrEmpty(scope) && scope != "Url") {
                if (scope == "OldValue" || scope == "NewValue") {
                    return GetSyncTokenValue(url, name, scope);
                }

                // A new value that is missing, empty or the literal "null" falls back to the old
                // value, as happens when a field was cleared or deleted.
                if (scope == "Value") {
                    string value = GetSyncTokenValue(url, name, "NewValue");
                    if (string.IsNullOrEmpty(value) || value == "null") {
                        value = GetSyncTokenValue(url, name, "OldValue");
                    }
                    return value;
                }

                // NewIdentifier and LastAffectedIdentifier come straight from NodeSet. Any other
                // NodeSet name selects one of the descriptor's path keys, with NodeSetPath1 as the
                // default for unlisted scopes.
                if (scope.StartsWith("NodeSet")) {
                    if (scope == "NodeSet" && name == "NewIdentifier")
                        return NodeSet.NewIdentifier;
                    if (scope == "NodeSet" && name == "LastAffectedIdentifier")
                        return NodeSet.LastAffectedIdentifier;

                    string pattern = "NodeSetPath1";
                    switch (scope) {
                        case "NodeSet2":
                            pattern = "NodeSetPath2";
                            break;
                        case "NodeSetLogical1":
                            pattern = "NodeSetLogicalPath1";
                            break;
                        case "NodeSetLogical2":
                            pattern = "NodeSetLogicalPath2";
                            break;
                    }

                    // Takes the path value up to the next ';' and returns the segment that follows
                    // "/name/"; with NodeSetPath2:/a/page/p1; the token {NodeSet2.page} yields
                    // "p1". An absent key or segment gives an empty string.
                    string path = Regex.Match(url, string.Format("{0}:(.+?);", pattern)).Groups[1].Value;
                    return Regex.Match(path, string.Format("/{0}/(.+?)(/|$)", name)).Groups[1].Value;
                }
            }

            // The value must be bounded by non-word characters on both sides and stops at the
            // first one, so ";x=a-b;" gives "a" for {x}, and a pair at the very end of the string
            // is not found.
            return Regex.Match(_currentUrl, string.Format(@"\W{0}=(.*?)\W", name)).Groups[1].Value;
        }

        /// <summary>
        /// Returns null when the text has no "Values:[…]" block, and an empty string when the field
        /// or key is not found. The block ends at the first ']'.
        /// </summary>
        private static string GetSyncTokenValue(string input, string name, string scope) {
            Match changes = Regex.Match(input, @"Values\:\[(?'Values'[\s\S]*?)\]");
            if (changes.Success) {
                // Finds the "Name":"name" entry, then the first following "scope" key, which is
                // either null or a quoted string. Both alternatives fill ValueInScope, so a JSON
                // null comes back as the text "null", for example "NewValue":null for a deleted
                // value.
                return Regex.Match(changes.Groups["Values"].Value, string.Format("\"Name\"\\:\"{0}\"\\,([\\s\\S]*?)\"{1}\"\\:((?'ValueInScope'null)|\"(?'ValueInScope'.*?)\")", name, scope)).Groups["ValueInScope"].Value;
            }
            return null;
        }

        /// <summary>
        /// Builds a descriptor with the controller, view, command, changed values and an extra URL
        /// fragment, then runs Refresh with the tab control's layout suspended.
        /// </summary>
        internal static void RefreshTreeViewNode(string controller, string view, string commandName, string values, string url) {
            ProjectContext.Current.MainForm.TabControl.SuspendLayout();
            Explorer.Refresh(string.Format(";Controller:{0};View:{1};CommandName:{2};Values:{3};{4};", controller, view, commandName, values, url));
            ProjectContext.Current.MainForm.TabControl.ResumeLayout();
        }

        /// <summary>
        /// Maps a CSS path from the designer to a tree node. Every e:inspect/e:when whose regex
        /// matches case-insensitively competes, and the highest priority wins. The node is then
        /// focused and its action run; the result tells whether a node was found.
        /// </summary>
        internal static bool Inspect(string cssPath) {
            string url = string.Empty;
            int priority = 0;
            var rules = Explorer.Select("//e:inspect");
            while (rules.MoveNext()) {
                var whens = Explorer.Select(rules.Current, @"e:when");
                while (whens.MoveNext()) {
                    string match = whens.Current.GetAttribute("test", string.Empty);
                    string priorityText = whens.Current.GetAttribute("priority", string.Empty);
                    // A missing priority counts as 0, and text that is not a number throws from
                    // Convert.ToInt32.
                    int whenPriority = string.IsNullOrEmpty(priorityText) ? 0 : Convert.ToInt32(priorityText);
                    Match m = Regex.Match(cssPath, match, RegexOptions.IgnoreCase);
                    // The comparison is strictly greater and the best priority starts at 0, so
                    // rules without a positive priority never win, and among equal priorities the
                    // first one found wins. For priorities 0, 5, 5 and 7, the rule with 7 is used.
                    if (whenPriority > priority && m.Success) {
                        url = whens.Current.GetAttribute("url", string.Empty);
                        _currentMatch = m;
                        // "{Name}" tokens in the url take the value of the same-named group of the
                        // matched CSS path; a numeric token such as {1} reads a numbered group.
                        url = Regex.Replace(url, @"\{(?'Name'\w+)\}", new MatchEvaluator(DoFormatCurrentMatch));
                        _currentMatch = null;
                        priority = whenPriority;
                    }
                }
            }
            // An empty url means that no rule won, and false is returned.
            if (!string.IsNullOrEmpty(url)) {
                TreeNode found = ExplorerNode.SelectTreeViewNode(url, true, true);
                if (found != null) {
                    ExplorerNode.Focus(found);
                    ExplorerNode.ExecuteAction(found);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the group named by the token from the match stored by Inspect; a group that does
        /// not exist or did not take part yields an empty string.
        /// </summary>
        private static string DoFormatCurrentMatch(Match m) {
            return _currentMatch.Groups[m.Groups["Name"].Value].Value;
        }
    }
}
