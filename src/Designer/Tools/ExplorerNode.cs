using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace VelsaLia.Designer.Tools {
    /// <summary>
    /// Wraps the data behind one tree node; instances are reached only through TreeNode.Tag, so
    /// code that reads a Tag casts it to ExplorerNode and expects every real node to have one.
    /// </summary>
    public class ExplorerNode {
        public const int NodeBoundsLeftGap = 20;

        /// <summary>
        /// Text of the placeholder child that marks a node as expandable but not yet loaded;
        /// IsInitialized compares against it, so a real node with exactly this text would also
        /// count as a placeholder.
        /// </summary>
        public const string ExpandableNodeText = "__velsalia__";
        /// <summary>
        /// A new array and a new placeholder are made on every call, because a WinForms TreeNode
        /// can sit in only one collection at a time and reusing one would fail when it is added to
        /// a second parent.
        /// </summary>
        public static TreeNode[] ExpandableNodeCollection() {
            return new TreeNode[] { ExpandableNode() };
        }
        public static TreeNode ExpandableNode() {
            return new TreeNode(ExpandableNodeText);
        }

        string _title;
        /// <summary>
        /// Keeps only the text between a pair of ^word^ markers and drops the markers, e.g.
        /// "^a^Home/About^b^" becomes "Home/About"; Formatter.Format applies it to every formatted
        /// result. The lazy group stops at the first closing marker.
        /// </summary>
        public static Regex PagePathCleanupRegex = new Regex("\\^\\w+\\^([\\s\\S]+?)\\^\\w+\\^");
        public string Name { get; set; }
        public string Style { get; set; }
        public string Controller { get; set; }
        public string View { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Falls back to Text whenever no title was set or the title is empty, so ToString and
        /// ExpandWithMandatoryParameters always get some label.
        /// </summary>
        public string Title {
            get {
                if (String.IsNullOrEmpty(this._title)) {
                    return Text;
                }
                return _title;
            }
            set { _title = value; }
        }
        /// <summary>
        /// Gives a short identifier for the node: Page nodes use NodeSet.PathOfPageWithoutParent,
        /// BusinessRule nodes use their RuleId key value, and all others take the text up to the
        /// first non-word character, e.g. "Customers (12)" gives "Customers"; text that begins with
        /// a non-word character gives an empty string.
        /// </summary>
        public string TextIdentifier {
            get {
                if (this.Name == "Page") {
                    return NodeSet.PathOfPageWithoutParent(Text);
                }
                if (this.Name == "BusinessRule") {
                    return Convert.ToString(Key["RuleId"]);
                }
                return Regex.Split(Text, @"\W")[0];
            }
        }
        /// <summary>
        /// Entries come from the comma-separated drop attribute; each is a node type name,
        /// optionally followed by ":move" or ":copy", and CanDrop reads them.
        /// </summary>
        public string[] Drop { get; set; }
        /// <summary>
        /// Field values that identify the row behind the node, filled from the query's key fields.
        /// Being sorted, its keys are visited in name order, which sets the order of the filters
        /// built for child queries. Query-less children share their parent's instance rather than a
        /// copy.
        /// </summary>
        public SortedDictionary<string, object> Key { get; set; }
        /// <summary>
        /// A node counts as not loaded only when it has exactly one child and that child is the
        /// placeholder; a node with no children at all counts as loaded.
        /// </summary>
        public static bool IsInitialized(TreeNode node) {
            return (node.Nodes.Count != 1 || node.Nodes[0].Text != ExpandableNodeText);
        }
        string _nodeSetPath;
        string _nodeSetLogicalPath;
        public string NodeSetPath {
            get { return _nodeSetPath; }
            set {
                _nodeSetPath = value;
            }
        }
        public string NodeSetLogicalPath {
            get { return _nodeSetLogicalPath; }
            set {
                _nodeSetLogicalPath = value;
            }
        }
        public override string ToString() {
            return NodeSetPath + " >> " + Title;
        }

        /// <summary>
        /// Appended to a node-set path that ends with "/", so "controllers/orders/" is stored as
        /// "controllers/orders/_".
        /// </summary>
        public const string EmptyNodeIdentifier = "_";
        /// <summary>
        /// Upper bound for the node list shown in confirmation dialogs; TrimConfirmation cuts
        /// longer lists.
        /// </summary>
        public const int MaxConfirmationLength = 1000;

        /// <summary>
        /// Starts every node with an empty Key that the caller fills or replaces. Null paths stay
        /// null, and only paths ending in "/" get EmptyNodeIdentifier added.
        /// </summary>
        public ExplorerNode(string name, string text, string title, string style, string controller, string view, string nodeSetPath, string nodeSetLogicalPath, string[] drop) {
            Text = text;
            Title = title;
            Name = name;
            Style = style;
            Controller = controller;
            View = view;
            Key = new SortedDictionary<string, object>();
            if ((nodeSetPath != null) && nodeSetPath.EndsWith("/")) {
                nodeSetPath += EmptyNodeIdentifier;
            }
            NodeSetPath = nodeSetPath;
            if ((nodeSetLogicalPath != null) && nodeSetLogicalPath.EndsWith("/")) {
                nodeSetLogicalPath += EmptyNodeIdentifier;
            }
            NodeSetLogicalPath = nodeSetLogicalPath;
            Drop = drop;
        }

        /// <summary>
        /// Builds the TreeNodes for one child definition element and adds them to treeNodes. With
        /// an e:query child, one node is made per result row; without one, a single node is derived
        /// from parent's ExplorerNode, so parent must then be a tagged node. All additions happen
        /// between BeginUpdate and EndUpdate so the view repaints once.
        /// </summary>
        public static void Initialize(XPathNavigator node, TreeView treeView, TreeNode parent, TreeNodeCollection treeNodes) {
            treeView.BeginUpdate();
            String enodeName = node.GetAttribute("name", String.Empty);
            String text = node.GetAttribute("text", String.Empty);
            String alternativeText = node.GetAttribute("alternativeText", String.Empty);
            String title = node.GetAttribute("title", String.Empty);
            String nodeSetPath = node.GetAttribute("nodeSetPath", String.Empty);
            String nodeSetLogicalPath = node.GetAttribute("nodeSetLogicalPath", String.Empty);
            String style = node.GetAttribute("style", String.Empty);
            String imageUrl = node.GetAttribute("imageUrl", String.Empty);
            String selectedImageUrl = node.GetAttribute("selectedImageUrl", String.Empty);
            // The separate selected image is used only in the query-less branch; query rows use
            // their resolved image for both states.
            if (String.IsNullOrEmpty(selectedImageUrl)) {
                selectedImageUrl = imageUrl;
            }
            String controller = node.GetAttribute("controller", String.Empty);
            String expandWhen = node.GetAttribute("expandWhen", String.Empty);
            // Empty entries are dropped, so a missing attribute gives an empty array and
            // "Views,,Fields" gives two entries.
            String[] drop = node.GetAttribute("drop", String.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            XPathNavigator query = Explorer.SelectSingleNode(node, "e:query");
            // Whether the definition has any nested node definitions; it decides whether created
            // nodes get a placeholder child and so show as expandable.
            bool hasNode = (Explorer.SelectSingleNode(node, ".//e:node") != null);
            if (query != null) {
                String queryController = query.GetAttribute("controller", String.Empty);
                String queryView = query.GetAttribute("view", String.Empty);
                // Split without dropping empty entries, so a missing key attribute still yields
                // one entry, the empty string, and each row's Key then gets one entry under that
                // name.
                String[] key = query.GetAttribute("key", String.Empty).Split(',');
                String queryExpandWhen = query.GetAttribute("expandWhen", String.Empty);
                String filter = query.GetAttribute("filter", String.Empty);
                VelsaLia.Data.IDataController dataController = new DesignerController();
                VelsaLia.Data.PageRequest pageRequest = new VelsaLia.Data.PageRequest();
                pageRequest.Controller = queryController;
                pageRequest.View = queryView;
                pageRequest.RequiresMetaData = true;
                // Int32.MaxValue as the page size asks for all rows in one page, since the
                // explorer shows a query's whole result under its parent.
                pageRequest.PageSize = Int32.MaxValue;
                pageRequest.SortExpression = node.GetAttribute("sort", String.Empty);
                // With a parent, the filter attribute maps query fields to parent key fields. Each
                // "Field=ParentKey," pair whose ParentKey is in the parent's Key becomes
                // "Field:=value", and each "Field=null," becomes "Field:=null". E.g. filter
                // "Controller=Name" with parent Key Name="Orders" gives "Controller:=Orders".
                // Top-level queries get no filter.
                if (parent != null) {
                    // The comma is added so the last pair ends with a comma like the others, as
                    // both patterns below require one after each pair.
                    filter += ",";
                    ExplorerNode parentNode = (ExplorerNode)parent.Tag;
                    List<string> filters = new List<string>();
                    foreach (string fieldName in parentNode.Key.Keys) {
                        // Only the first pair naming this parent key field is used, and the field
                        // name is inserted into the pattern as it stands.
                        Match m = Regex.Match(filter, String.Format(@"(\w+)={0},", fieldName), RegexOptions.Compiled);
                        if (m.Success)
                            filters.Add(String.Format("{0}:={1}", m.Groups[1].Value, parentNode.Key[fieldName]));
                    }
                    for (Match m = Regex.Match(filter, @"(\w+)=null,", RegexOptions.Compiled); m.Success; m = m.NextMatch()) {
                        filters.Add(String.Format("{0}:=null", m.Groups[1].Value));
                    }
                    pageRequest.Filter = filters.ToArray();
                }
                VelsaLia.Data.ViewPage viewPage = dataController.GetPage(queryController, queryView, pageRequest);
                Formatter textFormatter = new Formatter(viewPage, text);
                Formatter alternativeTextFormatter = new Formatter(viewPage, alternativeText);
                Formatter titleFormatter = new Formatter(viewPage, title);
                // Path formatters exist only when the attribute is set, so nodes from definitions
                // without a path keep a null path instead of an empty string.
                Formatter nodeSetPathFormatter = String.IsNullOrEmpty(nodeSetPath) ? null : new Formatter(viewPage, nodeSetPath);
                Formatter nodeSetLogicalPathFormatter = String.IsNullOrEmpty(nodeSetLogicalPath) ? null : new Formatter(viewPage, nodeSetLogicalPath);
                // -1 means the query has no expandWhen field, in which case every row follows
                // hasNode.
                int expandWhenQueryFieldIndex = String.IsNullOrEmpty(queryExpandWhen) ? -1 : viewPage.Fields.IndexOf(viewPage.FindField(queryExpandWhen));
                // Key field positions are looked up once, on the first row, and reused for all
                // later rows of the same page; a query without rows never looks them up.
                List<int> querykeyFieldIndices = null;
                foreach (object[] row in viewPage.Rows) {
                    string resolvedImageUrl = ResolveImageUrl(imageUrl, viewPage, row);
                    ExplorerNode explorerNode = new ExplorerNode(enodeName, textFormatter.Format(row), titleFormatter.Format(row), style, queryController, queryView, nodeSetPathFormatter == null ? null : nodeSetPathFormatter.Format(row), nodeSetLogicalPathFormatter == null ? null : nodeSetLogicalPathFormatter.Format(row), drop);
                    // Falls back to the alternative format when the main one yields an empty text,
                    // e.g. when every field it references is empty and Formatter therefore also
                    // drops its surrounding text.
                    if (String.IsNullOrEmpty(explorerNode.Text)) {
                        explorerNode.Text = alternativeTextFormatter.Format(row);
                    }
                    // A row gets a placeholder only if the definition has child definitions and,
                    // when the query names an expandWhen field, that row's value in it is not
                    // null.
                    bool state = hasNode;
                    if (hasNode && expandWhenQueryFieldIndex != -1) {
                        state = (row[expandWhenQueryFieldIndex] != null);
                    }
                    // Image indexes are looked up by key in the tree view's ImageList, which gives
                    // -1 for an unknown key. The same resolved image serves as both normal and
                    // selected image.
                    TreeNode treeNode = new TreeNode(explorerNode.Text, treeView.ImageList.Images.IndexOfKey(resolvedImageUrl), treeView.ImageList.Images.IndexOfKey(resolvedImageUrl), state ? ExpandableNodeCollection() : EmptyNodeCollection);
                    treeNodes.Add(treeNode);
                    if (querykeyFieldIndices == null) {
                        querykeyFieldIndices = new List<int>();
                        foreach (string s in key) {
                            querykeyFieldIndices.Add(viewPage.Fields.IndexOf(viewPage.FindField(s)));
                        }
                    }
                    for (int i = 0; i < key.Length; i++) {
                        // Key entries are added in the order of the key attribute; naming one
                        // field twice makes Add throw, since a dictionary key may occur only once.
                        explorerNode.Key.Add(key[i], row[querykeyFieldIndices[i]]);
                    }
                    // The Tag is set last; code that later handles the node, such as
                    // CreateNodeHierarchy, casts it to ExplorerNode.
                    treeNode.Tag = explorerNode;
                }
                // Hierarchy nodes are first added flat and then rearranged by their text paths.
                // They are copied into a list first, because CreateNodeHierarchy removes entries
                // from its list and moves TreeNodes into other collections, which could not be
                // done while enumerating treeNodes.
                if (style == "Hierarchy") {
                    List<TreeNode> nodes = new List<TreeNode>();
                    foreach (TreeNode treeNode in treeNodes) {
                        nodes.Add(treeNode);
                    }
                    CreateNodeHierarchy(nodes, null, enodeName);
                }
            }
            else {
                // Without a query exactly one node is made, formatted from the parent's key
                // values; it inherits the parent's controller when none is given and has no view.
                ExplorerNode parentNode = (ExplorerNode)parent.Tag;
                if (String.IsNullOrEmpty(controller)) {
                    controller = parentNode.Controller;
                }
                ExplorerNode explorerNode = new ExplorerNode(enodeName, parentNode.Format(text), parentNode.Format(title), style, controller, null, String.IsNullOrEmpty(nodeSetPath) ? null : parentNode.Format(nodeSetPath), String.IsNullOrEmpty(nodeSetLogicalPath) ? null : parentNode.Format(nodeSetLogicalPath), drop);
                // The child takes the parent's dictionary itself, so both nodes see the same key
                // values and TextIdentifier or Edit on the child read the parent's row.
                explorerNode.Key = parentNode.Key;
                bool state = hasNode;
                // expandWhen here names a field of the parent's key; it must exist there, or the
                // dictionary indexer throws. The node is expandable only when that value is not
                // null.
                if (!String.IsNullOrEmpty(expandWhen)) {
                    state = (parentNode.Key[expandWhen] != null);
                }
                TreeNode treeNode = new TreeNode(explorerNode.Text, treeView.ImageList.Images.IndexOfKey(imageUrl), treeView.ImageList.Images.IndexOfKey(selectedImageUrl), state ? ExpandableNodeCollection() : EmptyNodeCollection);
                treeNodes.Add(treeNode);
                treeNode.Tag = explorerNode;
            }
            treeView.EndUpdate();
        }

        /// <summary>
        /// A bare word such as "ruleState" names a rule under e:dynamicImageUrls, while anything
        /// with other characters, e.g. "Folder.png", is returned unchanged. The rule's tests run in
        /// document order, the first non-empty result wins, and the rule's default attribute is
        /// used when none match.
        /// </summary>
        static string ResolveImageUrl(string imageUrl, VelsaLia.Data.ViewPage page, object[] row) {
            if (Regex.IsMatch(imageUrl, @"^\w+$", RegexOptions.Compiled)) {
                XPathNavigator imageUrlTree = Explorer.SelectSingleNode("e:dynamicImageUrls/e:imageUrl[@name='{0}']", imageUrl);
                XPathNodeIterator tests = Explorer.Select(imageUrlTree, "e:test");
                while (tests.MoveNext()) {
                    string resolvedLeaf = TestImageUrl(tests.Current, page, row);
                    if (!String.IsNullOrEmpty(resolvedLeaf)) {
                        return resolvedLeaf;
                    }
                }
                return imageUrlTree.GetAttribute("default", String.Empty);
            }
            return imageUrl;
        }

        /// <summary>
        /// A test matches when the row's value of the field in its when attribute, converted to a
        /// string, equals the quoted value exactly, e.g. when="Type='Sql'". Only the first
        /// Field='value' pair is read, and a when without one never matches. On a match, nested
        /// tests are tried first so a more specific image can override, and the test's own url is
        /// the fallback.
        /// </summary>
        static string TestImageUrl(XPathNavigator test, VelsaLia.Data.ViewPage page, object[] row) {
            string resolvedLeaf = null;
            Match m = Regex.Match(test.GetAttribute("when", String.Empty), @"(?'FieldName'\w+)\s*=\s*\'(?'Value'.*?)\'", RegexOptions.Compiled);
            if (m.Success) {
                VelsaLia.Data.DataField f = page.FindField(m.Groups["FieldName"].Value);
                if (Convert.ToString(row[page.Fields.IndexOf(f)]) == m.Groups["Value"].Value) {
                    XPathNodeIterator nodes = Explorer.Select(test, "e:test");
                    while (nodes.MoveNext()) {
                        resolvedLeaf = TestImageUrl(nodes.Current, page, row);
                        if (!String.IsNullOrEmpty(resolvedLeaf)) {
                            break;
                        }
                    }
                    if (String.IsNullOrEmpty(resolvedLeaf)) {
                        resolvedLeaf = GetPhysicalImageUrl(test);
                    }
                }
            }
            return resolvedLeaf;
        }

        public static string GetPhysicalImageUrl(XPathNavigator node) {
            return GetPhysicalImageUrl(node.GetAttribute("url", String.Empty));
        }

        /// <summary>
        /// Replaces the generic business rule code image with one per provider: with ProviderName
        /// "P" the result is "BusinessRule-P.png". Every other url is returned unchanged.
        /// </summary>
        public static string GetPhysicalImageUrl(string url) {
            if (url == "BusinessRule-Code.png") {
                url = String.Format("BusinessRule-{0}.png", VelsaLia.Generator.ProjectBuilder.Current.ProviderName);
            }
            return url;
        }

        /// <summary>
        /// Rearranges a flat list into a tree by text paths. With no parent, each node whose text
        /// has no "|" becomes a root: it leaves the list, stays in its collection, and, if it has a
        /// Path key, collects its descendants. With a parent, every remaining node with a Path key
        /// whose normalized path starts with the parent's is moved under it, retitled, and used as
        /// a parent in turn. The index advances only when nothing was removed, since RemoveAt
        /// shifts the next node into the current slot.
        /// </summary>
        static void CreateNodeHierarchy(List<TreeNode> nodes, TreeNode parent, string name) {
            int index = 0;
            if (parent == null) {
                while (index < nodes.Count) {
                    TreeNode n = nodes[index];
                    ExplorerNode en = (ExplorerNode)n.Tag;
                    // Nodes whose text contains "|" are kept in the list so a later parent can
                    // claim them; root nodes without a Path key are dropped from the list without
                    // claiming any children.
                    if (!en.Text.Contains("|")) {
                        nodes.RemoveAt(index);
                        if (en.SupportsHierarchy) {
                            CreateNodeHierarchy(nodes, n, name);
                            ForceExpandChildNodes(n);
                        }
                    }
                    else {
                        index++;
                    }
                }
            }
            else {
                // Paths are compared after NodeSet.NormalizePagePath, so the prefix test and the
                // retitling below both work on the normalized form rather than the raw text.
                string parentPath = NodeSet.NormalizePagePath(((ExplorerNode)parent.Tag).Text, false);
                while (index < nodes.Count) {
                    TreeNode n = nodes[index];
                    ExplorerNode en = (ExplorerNode)n.Tag;
                    string enPath = NodeSet.NormalizePagePath(en.Text, false);
                    if (enPath.StartsWith(parentPath) && en.SupportsHierarchy) {
                        parent.Expand();
                        n.Remove();
                        parent.Nodes.Add(n);
                        nodes.RemoveAt(index);
                        // The new text is the first "|"-separated segment after the parent's
                        // prefix, e.g. with a parent path "A|" and a node path "A|B|C" the node is
                        // shown as "B".
                        string[] paths = enPath.Substring(parentPath.Length).Split('|');
                        n.Text = paths[0];
                        // The recursive call uses the same list, so nodes claimed at deeper levels
                        // are gone from it when this loop resumes at the same index.
                        CreateNodeHierarchy(nodes, n, name);
                        ForceExpandChildNodes(n);
                    }
                    else {
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Expands a collapsed node when at least one direct child is already expanded, so a child
        /// opened during the rearrangement is not hidden under a collapsed parent.
        /// </summary>
        static void ForceExpandChildNodes(TreeNode node) {
            if (!node.IsExpanded) {
                foreach (TreeNode child in node.Nodes) {
                    if (child.IsExpanded) {
                        node.Expand();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills a node by running Initialize for every child definition of its type, in document
        /// order, appending to its Nodes; if several definitions share the type name, the children
        /// of all of them are added.
        /// </summary>
        public static void Initialize(TreeNode treeNode) {
            ExplorerNode node = (ExplorerNode)treeNode.Tag;
            XPathNodeIterator actions = Explorer.Select("//e:node[@name='{0}']/e:node", node.Name);
            while (actions.MoveNext()) {
                Initialize(actions.Current, treeNode.TreeView, treeNode, treeNode.Nodes);
            }
        }

        /// <summary>
        /// Runs the type's first action; action positions are 1-based, as in XPath.
        /// </summary>
        public static void ExecuteAction(TreeNode node) {
            ExecuteAction(node, 1);
        }

        /// <summary>
        /// Acts only when the selected tree view's selected node is of the given type; otherwise
        /// nothing happens.
        /// </summary>
        public static void ExecuteAction(string enodeName, int index) {
            TreeView tv = VelsaLia.UI.ProjectContext.Current.MainForm.SelectedTreeView;
            if ((tv != null) && (tv.SelectedNode != null) && (tv.SelectedNode.Tag != null) && ((ExplorerNode)tv.SelectedNode.Tag).Name == enodeName) {
                ExecuteAction(tv.SelectedNode, index);
            }
        }

        /// <summary>
        /// Finds the action at the given 1-based position among the node type's actions and
        /// dispatches on its name. A missing position or an unknown name does nothing, yet tooltips
        /// are still cleared and the tool strip is still flagged as changed.
        /// </summary>
        public static void ExecuteAction(TreeNode node, int index) {
            ExplorerNode enode = (ExplorerNode)node.Tag;
            XPathNavigator action = Explorer.SelectSingleNode("//e:node[@name='{0}']/e:actions/e:action[{1}]", enode.Name, index);
            if (action != null) {
                String actionName = action.GetAttribute("name", String.Empty);
                String argument = action.GetAttribute("argument", String.Empty);
                String text = action.GetAttribute("text", String.Empty);
                switch (actionName) {
                    case "Activate":
                        enode.ExecuteSelectAction(node, argument, true);
                        break;
                    case "Select":
                        enode.ExecuteSelectAction(node, argument, false);
                        break;
                    case "Navigate":
                        enode.ExecuteNavigateAction(node, argument);
                        break;
                    case "Copy":
                        enode.CopyToClipboard(node);
                        break;
                    case "Cut":
                        enode.CutToClipboard(node);
                        break;
                    case "Paste":
                        enode.PasteFromClipboard(node);
                        break;
                    case "Rename":
                        Explorer.BeginLabelEdit(node);
                        break;
                    case "Delete":
                        enode.Delete(node);
                        break;
                    case "Configure":
                        enode.Configure(node, action);
                        break;
                    case "Clone":
                        enode.Clone(node);
                        break;
                    case "GenerateFromSQL":
                        enode.GenerateFromSQL(node);
                        break;
                    case "GenerateFromFields":
                        enode.GenerateFromFields(node);
                        break;
                    case "AddContent":
                        enode.AddContent(node);
                        break;
                    case "ConfigurePage":
                        enode.ConfigurePage(node);
                        break;
                    case "Browse":
                        // Generates the whole project; the node and the action's argument are not
                        // used.
                        VelsaLia.UI.ProjectContext.Current.Generate(false);
                        break;
                    case "Edit":
                        enode.Edit(node, argument, text);
                        break;
                }
            }
            VelsaLia.UI.ProjectContext.Current.MainForm.ToolTip.RemoveAll();
            VelsaLia.UI.ProjectContext.Current.MainForm.ToolStripHasChanged = true;
        }

        /// <summary>
        /// Opens a generated source file for the node in the development environment, but only when
        /// CheckDevEnv passes. For two project ids code sits under the app folder's App_Code,
        /// otherwise under the namespace folder. Each case tries a file under custom first and the
        /// generated one second; when neither exists a message is shown and nothing opens.
        /// </summary>
        public void Edit(TreeNode node, string argument, string text) {
            VelsaLia.Generator.ProjectBuilder builder = VelsaLia.Generator.ProjectBuilder.Current;
            string devEnvName = builder.DevEnvFileName;
            if (builder.CheckDevEnv()) {
                string ns =
                    VelsaLia.Generator.ProjectBuilder.ProjectId == "Web Site Factory" || VelsaLia.Generator.ProjectBuilder.ProjectId == "Mobile Factory" ?
                    builder.ReadVariable("$AppFolder") + @"\App_Code" :
                    builder.ReadVariable("$Namespace");
                String path = null;
                if (argument == "Handler") {
                    // E.g. with $ProjectPath "C:\P", folder "N", Controller "Orders", Handler
                    // "OrdersBR" and extension "cs", the custom file is
                    // "C:\P\N\custom\Rules\Orders\OrdersBR.cs" and the generated one
                    // "C:\P\N\Rules\OrdersBR.cs".
                    String customHandlerPath = String.Format(@"{0}\{1}\custom\Rules\{2}\{3}.{4}", builder.ReadVariable("$ProjectPath"), ns, this.Key["Controller"], this.Key["Handler"], builder.ReadVariable("$CodeExtension"));
                    String generatedHandlerPath = String.Format(@"{0}\{1}\Rules\{2}.{3}", builder.ReadVariable("$ProjectPath"), ns, this.Key["Handler"], builder.ReadVariable("$CodeExtension"));
                    if (File.Exists(customHandlerPath)) {
                        path = customHandlerPath;
                    }
                    else
                        if (File.Exists(generatedHandlerPath)) {
                            path = generatedHandlerPath;
                        }
                        else if (!String.IsNullOrEmpty(Convert.ToString(Key["Handler"]))) {
                            path = null;
                            MessageBox.Show(String.Format("The business rule handler file '{2}.{3}' does not exist.\n\nPlease select 'Generate' or 'Browse' option on the Designer toolbar\nand then select 'Edit Handler in Visual Studio' option for '{1}'.", text, node.FullPath, this.Key["Handler"], builder.ReadVariable("$CodeExtension")), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else if (builder.ReadVariable("$BLL_SharedBusinessRules") == "true") {
                            customHandlerPath = String.Format(@"{0}\{1}\custom\Rules\SharedBusinessRules.{2}", builder.ReadVariable("$ProjectPath"), ns, builder.ReadVariable("$CodeExtension"));
                            generatedHandlerPath = String.Format(@"{0}\{1}\Rules\SharedBusinessRules.{2}", builder.ReadVariable("$ProjectPath"), ns, builder.ReadVariable("$CodeExtension"));
                            if (File.Exists(customHandlerPath)) {
                                path = customHandlerPath;
                            }
                            else
                                if (File.Exists(generatedHandlerPath)) {
                                    path = generatedHandlerPath;
                                }
                                else {
                                    path = null;
                                    MessageBox.Show(String.Format("The shared business rule handler file does not exist.\n\nPlease select 'Generate' or 'Browse' option on the Designer toolbar\nand then select 'Edit Handler in Visual Studio' option for '{1}'.", text, node.FullPath), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                        }
                }
                else if (argument == "CodeFile") {
                    // The controller name is used twice, as the folder and as the file prefix:
                    // Controller "Orders" and RuleId "r1" give
                    // "...\custom\Rules\Orders\Orders.r1.cs" and, as the fallback,
                    // "...\Rules\Orders.r1.cs".
                    String customHandlerPath = String.Format(@"{0}\{1}\custom\Rules\{2}\{2}.{3}.{4}", builder.ReadVariable("$ProjectPath"), ns, this.Key["Controller"], this.Key["RuleId"], builder.ReadVariable("$CodeExtension"));
                    String generatedHandlerPath = String.Format(@"{0}\{1}\Rules\{2}.{3}.{4}", builder.ReadVariable("$ProjectPath"), ns, this.Key["Controller"], this.Key["RuleId"], builder.ReadVariable("$CodeExtension"));
                    if (File.Exists(customHandlerPath)) {
                        path = customHandlerPath;
                    }
                    else
                        if (File.Exists(generatedHandlerPath)) {
                            path = generatedHandlerPath;
                        }
                        else {
                            path = null;
                            MessageBox.Show(String.Format("The business rule code file does not exist.\n\nPlease select 'Generate' or 'Browse' option on the Designer toolbar\nand then select 'Edit Rule in Visual Studio' option for '{1}'.", text, node.FullPath), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                }
                else if (argument == "UserControl") {
                    // An "aspx" page setting maps user controls to "ascx"; any other page
                    // extension is used for controls as it is.
                    string extension = builder.TryReadVariable("$PageImplementation", "aspx");
                    if (extension == "aspx")
                        extension = "ascx";
                    // The folder prefix depends on the project id: the app folder for two ids,
                    // "WebRole1\" for another and "WebApp\" for the rest. A UserControl key, when
                    // present, names the file before the Name key.
                    path =
                        String.Format(@"{0}\{1}Controls\{2}.{3}",
                        builder.ReadVariable("$ProjectPath"),
                        VelsaLia.Generator.ProjectBuilder.ProjectId == "Web Site Factory" || VelsaLia.Generator.ProjectBuilder.ProjectId == "Mobile Factory" ? builder.ReadVariable("$AppFolder") + @"\" : VelsaLia.Generator.ProjectBuilder.ProjectId == "Azure Factory" ? @"WebRole1\" : @"WebApp\",
                        Key.ContainsKey("UserControl") ? Key["UserControl"] : Key["Name"],
                        extension
                    );
                    if (!File.Exists(path)) {
                        MessageBox.Show(String.Format("The user control file does not exist.\n\nPlease select 'Generate' or 'Browse' option on the Designer toolbar\nand then select 'Edit in Visual Studio' option for '{0}'.", node.FullPath), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        path = null;
                    }
                }
                else if (argument == "Page") {
                    string extension = builder.TryReadVariable("$PageImplementation", "aspx");
                    path =
                        String.Format(@"{0}\{1}Pages\{2}.{3}",
                        builder.ReadVariable("$ProjectPath"),
                        VelsaLia.Generator.ProjectBuilder.ProjectId == "Web Site Factory" || VelsaLia.Generator.ProjectBuilder.ProjectId == "Mobile Factory" ? builder.ReadVariable("$AppFolder") + @"\" : VelsaLia.Generator.ProjectBuilder.ProjectId == "Azure Factory" ? @"WebRole1\" : @"WebApp\",
                        Key["Name"],
                        extension
                    );
                    if (!File.Exists(path)) {
                        MessageBox.Show(String.Format("The page file does not exist.\n\nPlease select 'Generate' or 'Browse' option on the Designer toolbar\nand then select 'Edit in Visual Studio' option for '{0}'.", node.FullPath), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        path = null;
                    }
                }
                if (!String.IsNullOrEmpty(path)) {
                    VelsaLia.UI.ProjectContext.Current.ShowSolution(path);
                }
            }
        }

        /// <summary>
        /// Cuts the list to MaxConfirmationLength - 3 characters and appends " ... ", so a
        /// 1500-character list shows as 997 characters plus the marker, 1002 in all.
        /// </summary>
        private static string TrimConfirmation(StringBuilder sb) {
            string parameters = sb.ToString();
            if (parameters.Length > MaxConfirmationLength) {
                parameters = parameters.Substring(0, MaxConfirmationLength - 3) + " ... ";
            }
            return parameters;
        }

        /// <summary>
        /// Acts on the tree's multi-selection when there is one, else on the clicked node. Only
        /// nodes whose type declares a Configure action are listed and configured; the rest are
        /// skipped without notice, and if none qualify no dialog appears.
        /// </summary>
        void Configure(TreeNode node, XPathNavigator action) {
            MyTreeView tv = (MyTreeView)node.TreeView;
            List<TreeNode> nodes = new List<TreeNode>();
            if (tv.Selection.Count > 0) {
                nodes.AddRange(tv.Selection);
            }
            else {
                nodes.Add(node);
            }
            bool supported = false;
            StringBuilder parameters = new StringBuilder();
            foreach (TreeNode n in nodes) {
                ExplorerNode en = (ExplorerNode)n.Tag;
                if (en.SupportsAction("Configure")) {
                    supported = true;
                    if (parameters.Length > 0) {
                        parameters.Append(", ");
                    }
                    parameters.AppendFormat("\"{0}\"", n.FullPath.Replace("\\", "/"));
                }
            }
            if (supported) {
                String question = action.GetAttribute("question", String.Empty);
                if (String.IsNullOrEmpty(question)) {
                    // Without a question attribute one is built from the action text: "Apply
                    // Settings" becomes "apply settings {0}?" and then "Apply settings {0}?"; the
                    // doubled braces leave a literal {0} for the node list to fill.
                    question = String.Format("{0} {{0}}?", action.GetAttribute("text", String.Empty).ToLower());
                    question = Char.ToUpper(question[0]) + question.Substring(1);
                }
                if (MessageBox.Show(String.Format(question, TrimConfirmation(parameters)), "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    foreach (TreeNode n in nodes) {
                        ExplorerNode en = (ExplorerNode)n.Tag;
                        if (en.SupportsAction("Configure")) {
                            // Each node is configured through its own controller and paths, with
                            // the action's argument passed unchanged.
                            Explorer.ExecuteNodeSetAction(en.Controller, "configure", en.NodeSetPath, action.GetAttribute("argument", String.Empty), en.NodeSetLogicalPath, String.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the multi-selection first, then clones only this node's path through the
        /// "Controllers" node set, whatever the node's own controller is.
        /// </summary>
        void Clone(TreeNode node) {
            ((MyTreeView)node.TreeView).ClearAllSelections();
            if (MessageBox.Show(String.Format("Clone \"{0}\"?", node.FullPath), "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                Explorer.ExecuteNodeSetAction("Controllers", "clone", this.NodeSetPath, String.Empty, String.Empty, String.Empty);
            }
        }

        /// <summary>
        /// Reads the provider and connection string from the project XML file in the project folder
        /// and does nothing when that file is missing. Non-SqlClient providers get a warning whose
        /// only button ends the command, and a controller that already has fields needs a second
        /// confirmation. On OK, the dialog's controller XML replaces the controller through the
        /// "generate" node-set action.
        /// </summary>
        void GenerateFromSQL(TreeNode node) {
            String path = Path.Combine(VelsaLia.Generator.ProjectBuilder.ProjectPath, "DataAquarium.Project.xml");
            if (File.Exists(path)) {
                XPathDocument projectDoc = new XPathDocument(path);
                XPathNavigator nav = projectDoc.CreateNavigator();
                XmlNamespaceManager resolver = new XmlNamespaceManager(nav.NameTable);
                resolver.AddNamespace("p", "urn:schemas-velsalia-com:data-aquarium-project");
                resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
                String controllerName = node.Text;
                // XPath string() yields an empty string when the element is missing, so
                // providerName is never null and an empty provider falls into the warning below.
                String providerName = (string)nav.Evaluate("string(/p:project/p:providerName)", resolver);
                String connectionString = (string)nav.Evaluate("string(/p:project/p:connectionString)", resolver);
                XPathNavigator controller = VelsaLia.UI.ProjectContext.Current.SelectNodeFromController(String.Format("/c:dataControllerCollection/c:dataController[@name='{0}']", controllerName));
                if (!providerName.Contains("System.Data.SqlClient")) {
                    if (MessageBox.Show("'Define Data Controller' utility is only fully supported with Microsoft SQL Server.", "Provider Error", MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK) {
                        return;
                    }
                }
                if (controller.SelectSingleNode("c:fields/c:field", resolver) != null) {
                    if (MessageBox.Show("Defining a controller will replace all elements in the controller, including commands, fields, views, data fields, actions, and business rules. \n\nContinue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel) {
                        return;
                    }
                }
                GenerateDataControllerForm f = new GenerateDataControllerForm(controllerName, connectionString, providerName, controller);
                if (f != null) {
                    if (f.ShowDialog() == DialogResult.OK) {
                        Explorer.ExecuteNodeSetAction("Controllers", "generate", this.NodeSetPath, f.GetController(), String.Empty, String.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the controller's fields element named by the node's text; no such element stops
        /// with a message. An empty definition from ResultSetBuilder sends nothing and shows no
        /// message.
        /// </summary>
        void GenerateFromFields(TreeNode node) {
            XPathNavigator controller = VelsaLia.UI.ProjectContext.Current.SelectNodeFromController(String.Format("/c:dataControllerCollection/c:dataController[@name='{0}']/c:fields", node.Text));
            if (controller == null) {
                MessageBox.Show("This controller has no fields. Please define some fields first.");
                return;
            }
            if (MessageBox.Show("This will replace the controller definition. \n\nContinue?", "Generate Controller", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) {
                return;
            }
            String xml = ResultSetBuilder.GetControllerDefinitionFromFields(controller, node.Text);
            if (xml != String.Empty) {
                Explorer.ExecuteNodeSetAction("Controllers", "generate", this.NodeSetPath, xml, String.Empty, String.Empty);
                MessageBox.Show("Controller '" + node.Text + "' has been generated.");
            }
        }

        /// <summary>
        /// Page nodes name the page by their Name key and other nodes, such as controls, by their
        /// Page key. The form gets the page element, which is null if no page has that name, and
        /// every data controller, and is shown without blocking.
        /// </summary>
        void ConfigurePage(TreeNode node) {
            ExplorerNode en = (ExplorerNode)node.Tag;
            String pageName = String.Empty;
            if (en.Name == "Page") {
                pageName = (string)en.Key["Name"];
            }
            else {
                // must be a Control
                pageName = (string)en.Key["Page"];
            }
            XmlBuilder appBuilder = XmlBuilder.ConnectToApplication();
            XmlBuilder controllersBuilder = XmlBuilder.ConnectToControllers();
            XmlNamespaceManager resolver = new XmlNamespaceManager(controllersBuilder.Navigator.NameTable);
            resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            XPathNavigator page = appBuilder.Navigator.SelectSingleNode(String.Format("/a:application/a:pages/a:page[@name='{0}']", pageName), resolver);
            XPathNodeIterator controllers = controllersBuilder.Navigator.Select("/c:dataControllerCollection/c:dataController", resolver);
            ConfigurePageForm f = new ConfigurePageForm(pageName, page, controllers);
            f.Show();
        }

        /// <summary>
        /// Adds a content template in up to three inserts: a new container (only when the node is a
        /// page; a control node uses its own ContainerId), a user control holding the template
        /// text, and a control linking the container to that user control. Each insert stops the
        /// method with its errors listed, and records made by earlier inserts stay in place.
        /// </summary>
        void AddContent(TreeNode node) {
            AddContentForm f = new AddContentForm();
            if (f.ShowDialog() == DialogResult.OK) {
                String templateName = f.templateName;
                String templateText = f.templateText;
                ExplorerNode en = (ExplorerNode)node.Tag;
                String containerId = String.Empty;
                String pageName = String.Empty;
                if (en.Name == "Page") {
                    pageName = (string)en.Key["Name"];
                }
                else {
                    // must be a Control
                    pageName = (string)en.Key["Page"];
                }
                // Spaces are removed before the uniqueness checks, so page "Order Details" gives
                // "OrderDetails", or "OrderDetails1" if that is already taken.
                String userControlName = this.GetUniqueUserControlName(pageName.Replace(" ", ""));
                String controlID = this.GetUniqueControlID(pageName, templateName.Replace(" ", ""));
                // CONTROL_ID_PRETTY is replaced first because CONTROL_ID is its prefix; the other
                // order would leave "_PRETTY" behind every identifier.
                templateText = templateText.Replace("CONTROL_ID_PRETTY", NodeSet.PrettyText(controlID)).Replace("CONTROL_ID", controlID);
                if (en.Name == "Page") {
                    VelsaLia.Data.IDataController controller = new DesignerController();
                    VelsaLia.Data.ActionArgs args = new VelsaLia.Data.ActionArgs();
                    args.Controller = "Containers";
                    args.CommandName = "Insert";
                    args.CommandArgument = String.Empty;
                    args.LastCommandName = "New";
                    args.Values = new VelsaLia.Data.FieldValue[] { new VelsaLia.Data.FieldValue("Page", pageName) };
                    VelsaLia.Data.ActionResult result = controller.Execute("Containers", "createForm1", args);
                    if (result.Errors.Count > 0) {
                        String errors = String.Empty;
                        foreach (String s in result.Errors) {
                            errors += s + Environment.NewLine;
                        }
                        MessageBox.Show(errors, "Add Template", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Read straight after the container insert, before the next insert can change
                    // NodeSet.LastInsertedIdentifier.
                    containerId = NodeSet.LastInsertedIdentifier;
                }
                else {
                    containerId = (string)en.Key["ContainerId"];
                }
                {
                    VelsaLia.Data.IDataController controller = new DesignerController();
                    VelsaLia.Data.ActionArgs args = new VelsaLia.Data.ActionArgs();
                    args.Controller = "UserControls";
                    args.CommandName = "Insert";
                    args.CommandArgument = String.Empty;
                    args.LastCommandName = "New";
                    args.Values = new VelsaLia.Data.FieldValue[] {
                        new VelsaLia.Data.FieldValue("Name", userControlName), 
                        new VelsaLia.Data.FieldValue("Prefix", "uc"), 
                        new VelsaLia.Data.FieldValue("Generate", "FirstTimeOnly"), 
                        new VelsaLia.Data.FieldValue("Body", templateText) 
                    };
                    VelsaLia.Data.ActionResult result = controller.Execute("UserControls", "createForm1", args);
                    if (result.Errors.Count > 0) {
                        String errors = String.Empty;
                        foreach (String s in result.Errors) {
                            errors += s + Environment.NewLine;
                        }
                        MessageBox.Show(errors, "Add Template", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                {
                    VelsaLia.Data.IDataController controller = new DesignerController();
                    VelsaLia.Data.ActionArgs args = new VelsaLia.Data.ActionArgs();
                    args.Controller = "Controls";
                    args.CommandName = "Insert";
                    args.CommandArgument = String.Empty;
                    args.LastCommandName = "New";
                    args.Values = new VelsaLia.Data.FieldValue[] {
                        new VelsaLia.Data.FieldValue("Page", pageName), 
                        new VelsaLia.Data.FieldValue("ContainerId", containerId), 
                        new VelsaLia.Data.FieldValue("UserControl", userControlName), 
                        new VelsaLia.Data.FieldValue("ControlId", controlID) 
                    };
                    VelsaLia.Data.ActionResult result = controller.Execute("Controls", "createForm1", args);
                    if (result.Errors.Count > 0) {
                        String errors = String.Empty;
                        foreach (String s in result.Errors) {
                            errors += s + Environment.NewLine;
                        }
                        MessageBox.Show(errors, "Add Template", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                MessageBox.Show("Template \"" + templateName + "\" has been added to container \"" + containerId + "\" of the page \"" + pageName + "\".", "Add Template", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the node's children so the new container and control appear.
                ExplorerNode.Refresh(node);
            }
        }

        /// <summary>
        /// Returns the name itself when no user control has it, otherwise the base name with the
        /// first free number: if "Orders" and "Orders1" exist, the result is "Orders2". Numbers are
        /// appended to the base name, not to the previous try.
        /// </summary>
        private String GetUniqueUserControlName(String name) {
            XPathNavigator appNav = XmlBuilder.ConnectToApplication().Document.CreateNavigator();
            XmlNamespaceManager resolver = new XmlNamespaceManager(appNav.NameTable);
            resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            XPathNavigator userControl = appNav.SelectSingleNode(String.Format("/a:application/a:userControls/a:userControl[@name='{0}']", name), resolver);
            if (userControl == null) {
                return name;
            }
            int index = 1;
            String newName = name;
            while (userControl != null) {
                newName = String.Format("{0}{1}", name, index++);
                userControl = appNav.SelectSingleNode(String.Format("/a:application/a:userControls/a:userControl[@name='{0}']", newName), resolver);
            }
            return newName;
        }

        /// <summary>
        /// Works like GetUniqueUserControlName, but only control ids on the given page count as
        /// taken, so two pages may each have a "Grid" control.
        /// </summary>
        private String GetUniqueControlID(String page, String controlID) {
            XPathNavigator pagesNav = XmlBuilder.ConnectToApplication().Document.CreateNavigator();
            XmlNamespaceManager resolver = new XmlNamespaceManager(pagesNav.NameTable);
            resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            XPathNavigator control = pagesNav.SelectSingleNode(String.Format("/a:application/a:pages/a:page[@name='{0}']/a:controls/a:control[@controlId='{1}']", page, controlID), resolver);
            if (control == null) {
                return controlID;
            }
            int index = 1;
            String newID = controlID;
            while (control != null) {
                newID = String.Format("{0}{1}", controlID, index++);
                control = pagesNav.SelectSingleNode(String.Format("/a:application/a:pages/a:page[@name='{0}']/a:controls/a:control[@controlId='{1}']", page, newID), resolver);
            }
            return newID;
        }

        /// <summary>
        /// True when the node's type declares an action of that name anywhere in the explorer
        /// definition.
        /// </summary>
        public bool SupportsAction(string action) {
            return Explorer.SelectSingleNode("//e:node[@name='{0}']/e:actions/e:action[@name='{1}']", this.Name, action) != null;
        }

        /// <summary>
        /// Same selection and confirmation flow as Configure, but for nodes whose type declares
        /// Delete; each qualifying node is deleted through its own controller and paths.
        /// </summary>
        public void Delete(TreeNode node) {
            MyTreeView tv = (MyTreeView)node.TreeView;
            List<TreeNode> nodes = new List<TreeNode>();
            if (tv.Selection.Count > 0) {
                nodes.AddRange(tv.Selection);
            }
            else {
                nodes.Add(node);
            }
            bool supported = false;
            StringBuilder parameters = new StringBuilder();
            foreach (TreeNode n in nodes) {
                ExplorerNode en = (ExplorerNode)n.Tag;
                if (en.SupportsAction("Delete")) {
                    supported = true;
                    if (parameters.Length > 0) {
                        parameters.Append(", ");
                    }
                    parameters.AppendFormat("\"{0}\"", n.FullPath.Replace("\\", "/"));
                }
            }
            if (supported) {
                if (MessageBox.Show(String.Format("Delete {0}?", TrimConfirmation(parameters)), "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    foreach (TreeNode n in nodes) {
                        ExplorerNode en = (ExplorerNode)n.Tag;
                        if (en.SupportsAction("Delete")) {
                            Explorer.ExecuteNodeSetAction(en.Controller, "delete", en.NodeSetPath, String.Empty, en.NodeSetLogicalPath, String.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clipboard text that does not match Explorer.ClipboardNodeSetRegex is ignored. The XML is
        /// read with DTD processing prohibited and no resolver. For a move, entries whose path
        /// equals this node's own path are dropped so a node is not moved into itself, and nothing
        /// runs when no entry is left.
        /// </summary>
        public void PasteFromClipboard(TreeNode node) {
            String text = Clipboard.GetText();
            if (!Explorer.ClipboardNodeSetRegex.IsMatch(text)) {
                return;
            }
            ((MyTreeView)node.TreeView).ClearAllSelections();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            XPathNavigator nodeSet;
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings)) {
                nodeSet = new XPathDocument(reader).CreateNavigator().SelectSingleNode("/nodeSet");
            }
            String action = nodeSet.GetAttribute("action", String.Empty);
            List<String> nodeSetPaths = new List<string>();
            List<String> nodeSetLogicalPaths = new List<string>();
            XPathNodeIterator nodes = nodeSet.Select("node");
            while (nodes.MoveNext()) {
                String path = nodes.Current.GetAttribute("path", String.Empty);
                if (path != this.NodeSetPath || action != "move") {
                    nodeSetPaths.Add(path);
                    // Added together with its path so both lists stay index-aligned; a missing
                    // logicalPath attribute adds an empty string.
                    nodeSetLogicalPaths.Add(nodes.Current.GetAttribute("logicalPath", String.Empty));
                }
            }
            if (nodeSetPaths.Count > 0) {
                Explorer.ExecuteNodeSetAction(this.Controller, action, this.NodeSetPath, nodeSetPaths, this.NodeSetLogicalPath, nodeSetLogicalPaths);
            }
        }

        /// <summary>
        /// The permission check uses the clicked node, while the node set is built from the whole
        /// selection, if any. Earlier cut markers are cleared so copied nodes are not shown as cut.
        /// </summary>
        public void CopyToClipboard(TreeNode node) {
            if (((ExplorerNode)node.Tag).SupportsAction("Copy")) {
                ((MyTreeView)node.TreeView).ClearCutNodes();
                Clipboard.SetText(this.CreateNodeSet(node, "copy"));
            }
        }

        public void CutToClipboard(TreeNode node) {
            if (((ExplorerNode)node.Tag).SupportsAction("Cut")) {
                ((MyTreeView)node.TreeView).CutSelectedNodes(node);
                Clipboard.SetText(this.CreateNodeSet(node, "move"));
            }
        }

        /// <summary>
        /// Serializes the selection, or the clicked node alone, as the nodeSet XML that
        /// PasteFromClipboard reads, e.g. &lt;nodeSet action="copy" type="View"&gt; with one
        /// &lt;node path="..." logicalPath="..."/&gt; per node. The type comes from the first node
        /// only, and logicalPath is written only when set.
        /// </summary>
        string CreateNodeSet(TreeNode node, string action) {
            MyTreeView tv = (MyTreeView)node.TreeView;
            List<TreeNode> nodes = new List<TreeNode>();
            if (tv.Selection.Count > 0) {
                nodes.AddRange(tv.Selection);
            }
            else {
                nodes.Add(node);
            }
            ExplorerNode first = (ExplorerNode)nodes[0].Tag;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<nodeSet action=\"{0}\" type=\"{1}\">", action, first.Name);
            sb.AppendLine();
            foreach (TreeNode n in nodes) {
                ExplorerNode en = (ExplorerNode)n.Tag;
                sb.AppendFormat("<node path=\"{0}\"", en.NodeSetPath);
                if (!String.IsNullOrEmpty(en.NodeSetLogicalPath)) {
                    sb.AppendFormat(" logicalPath=\"{0}\"", en.NodeSetLogicalPath);
                }
                sb.AppendLine("/>");
            }
            sb.Append("</nodeSet>");
            return sb.ToString();
        }

        void ExecuteNavigateAction(TreeNode node, String argument) {
            // Formatting with the node allows {master.Field} placeholders to be filled from
            // ancestor nodes before the URL is expanded.
            argument = Format(argument, node);
            String url = ExpandWithMandatoryParameters(argument);
            VelsaLia.UI.ProjectContext.Current.MainForm.Browser.Navigate(url);
        }

        /// <summary>
        /// Collapses the node, drops its children and puts the placeholder back, so the next
        /// expansion loads the children again.
        /// </summary>
        public static void Refresh(TreeNode node) {
            ((MyTreeView)node.TreeView).ClearAllSelections();
            node.Collapse();
            node.Nodes.Clear();
            node.Nodes.Add(ExpandableNode());
        }

        /// <summary>
        /// Fills a format string from one row of a ViewPage per call. The row is kept in _row only
        /// during Format, because DoReplace, called through the MatchEvaluator, has no other way to
        /// reach it.
        /// </summary>
        public class Formatter {
            VelsaLia.Data.ViewPage _page;
            object[] _row;
            string _format;
            public Formatter(VelsaLia.Data.ViewPage page, string format) {
                this._page = page;
                this._format = format;
            }
            public string Format(object[] row) {
                this._row = row;
                // Placeholders take the forms {Field}, {'pre', Field}, {Field, 'post'} and an
                // optional ": a=b;c=d;" value map before the closing brace. E.g. "{'(', Status,
                // ')' : 1=Open;0=Closed;}" with Status 1 gives "(Open)". The map ends at the first
                // "}", so map values cannot contain one.
                string result = Regex.Replace(this._format, @"\{(\'(?'Text'.+?)\'\s*,\s*)?(?'FieldName'\w+)(\s*,\s*\'(?'Text2'.+?)\')?(\s*\:\s*(?'Values'.+?))?\}", new MatchEvaluator(this.DoReplace), RegexOptions.Compiled);
                this._row = null;
                return PagePathCleanupRegex.Replace(result, "$1").Trim();
            }
            string DoReplace(Match m) {
                VelsaLia.Data.DataField f = this._page.FindField(m.Groups["FieldName"].Value);
                int fieldIndex = this._page.Fields.IndexOf(f);
                string text = Convert.ToString(this._row[fieldIndex]);
                string values = m.Groups["Values"].Value;
                if (!String.IsNullOrEmpty(values)) {
                    // The first pair whose left side equals the value exactly is used; each pair
                    // needs its closing ";", and a value without a matching pair is kept
                    // unchanged.
                    for (Match v = Regex.Match(values, @"(.+?)=(.*?);", RegexOptions.Compiled); v.Success; v = v.NextMatch()) {
                        if (text == v.Groups[1].Value) {
                            text = v.Groups[2].Value;
                            break;
                        }
                    }
                }
                // The surrounding text is added only to a non-empty value, so an empty field
                // removes the whole placeholder, brackets included.
                if (!String.IsNullOrEmpty(text)) {
                    text = m.Groups["Text"].Value + text + m.Groups["Text2"].Value;
                }
                return text;
            }
        }

        /// <summary>
        /// Fills {Field} placeholders from this node's own Key, as done for the text and paths of
        /// query-less children.
        /// </summary>
        public string Format(string text) {
            return this.Format(text, null);
        }

        TreeNode _node;
        public string Format(string text, TreeNode node) {
            this._node = node;
            string result = Regex.Replace(text, @"\{(master\.)?(\w+)\}", new MatchEvaluator(this.DoReplaceFieldValue), RegexOptions.Compiled);
            this._node = null;
            return result;
        }

        /// <summary>
        /// {Field} reads this node's Key; {master.Field} starts at the tree node's parent and walks
        /// up to the first ancestor whose Key has the field. If no ancestor has it, the lookup
        /// lands on the topmost one and the indexer throws. Null values become empty strings.
        /// </summary>
        string DoReplaceFieldValue(Match m) {
            string fieldName = m.Groups[2].Value;
            ExplorerNode en = this;
            if (!String.IsNullOrEmpty(m.Groups[1].Value)) {
                for (TreeNode n = this._node.Parent; n != null; n = n.Parent) {
                    en = (ExplorerNode)n.Tag;
                    if (en.Key.ContainsKey(fieldName)) {
                        break;
                    }
                }
            }
            return Convert.ToString(en.Key[m.Groups[2].Value]);
        }

        void ExecuteSelectAction(TreeNode node, string argument, bool activate) {
            if (String.IsNullOrEmpty(argument)) {
                if (node.IsExpanded) {
                    node.Collapse();
                }
                else {
                    node.Expand();
                }
            }
            else {
                argument = Format(argument, node);
                Match tab = Regex.Match(argument, @"^tab\:\/\/(?'Tab'\w+)(?'Path'\/.+)$", RegexOptions.Compiled);
                if (tab.Success) {
                    TreeNode target = SelectTreeViewNode(argument, true, true);
                    if (target != null) {
                        Focus(target);
                        if (activate) {
                            ExecuteAction(target);
                        }
                    }
                    return;
                }
                String url = ExpandWithMandatoryParameters(argument);
                VelsaLia.UI.ProjectContext.Current.MainForm.Browser.Navigate(url);
            }
        }

        /// <summary>
        /// Expands the URL with this node's type name and title through Explorer.ExpandUrl.
        /// </summary>
        public string ExpandWithMandatoryParameters(string url) {
            return Explorer.ExpandUrl(url, this.Name, this.Title);
        }

        public static TreeNode SelectTreeViewNode(string argument, bool focus, bool drillDown) {
            return SelectTreeViewNode(argument, focus, drillDown, false);
        }

        /// <summary>
        /// Collects every match and returns the first, or null when none is found.
        /// </summary>
        public static TreeNode SelectTreeViewNode(string argument, bool focus, bool drillDown, bool activeTabOnly) {
            List<TreeNode> bag = new List<TreeNode>();
            SelectTreeViewNodes(argument, focus, drillDown, activeTabOnly, bag);
            if (bag.Count > 0) {
                return bag[0];
            }
            return null;
        }

        public static void Focus(TreeNode node) {
            Focus(node, true);
        }

        /// <summary>
        /// Selects the node and scrolls it into view. Bringing it to front assumes the tree view
        /// sits directly on a TabPage inside a TabControl, and switches to that tab before focusing
        /// the view.
        /// </summary>
        public static void Focus(TreeNode node, bool bringToFront) {
            if (node == null) {
                return;
            }
            TreeView tv = node.TreeView;
            tv.SelectedNode = node;
            if (!node.IsVisible) {
                node.EnsureVisible();
            }
            if (bringToFront) {
                TabPage tp = (TabPage)tv.Parent;
                ((TabControl)tp.Parent).SelectedTab = tp;
                tv.Focus();
            }
        }

        public static void SelectTreeViewNodes(string argument, bool focus, bool drillDown, bool activeTabOnly, List<TreeNode> bag) {
            Match match = Regex.Match(argument, @"^tab\:\/\/(?'Tab'\w+)(?'Path'\/.+)$", RegexOptions.Compiled);
            if (match.Success) {
                TabControl tabControl = VelsaLia.UI.ProjectContext.Current.MainForm.TabControl;
                String tab = match.Groups["Tab"].Value;
                String path = match.Groups["Path"].Value;
                int index = 0;
                XPathNodeIterator tabs = Explorer.Select("e:tabs/e:tab");
                while (tabs.MoveNext()) {
                    if (tabs.Current.GetAttribute("name", String.Empty) == tab) {
                        if (!activeTabOnly || tabControl.SelectedIndex == index) {
                            TreeView tv = (TreeView)tabControl.TabPages[index].Controls[0];
                            if (tv.Nodes.Count == 0) {
                                Explorer.PopulateTab(tabControl, index, true);
                            }
                            SelectTreeViewNode(tv.Nodes, path, drillDown, bag);
                        }
                    }
                    index++;
                }
            }
        }

        static void SelectTreeViewNode(TreeNodeCollection nodes, string path, bool drillDown, List<TreeNode> bag) {
            Match m = Regex.Match(path, @"\/(?'Name'\w+)\/((?'Index'\d+|first\(\)|last\(\))|(?'FieldName'\w+)=(?'Value'.+?))(\/|$)");
            if (m.Success) {
                String name = m.Groups["Name"].Value;
                String fieldName = m.Groups["FieldName"].Value;
                String fieldValue = m.Groups["Value"].Value;
                String index = m.Groups["Index"].Value;
                List<TreeNode> matchedNodes = new List<TreeNode>();
                if (path.StartsWith("/*")) {
                    path = path.Substring(2);
                    FindTreeNodeAnywhere(nodes, name, fieldName, fieldValue, matchedNodes);
                }
                else {
                    TreeNode node = null;
                    if (!String.IsNullOrEmpty(index)) {
                        if (index == "first()") {
                            index = "0";
                        }
                        else if (index == "last()") {
                            index = System.Int32.MaxValue.ToString();
                        }
                        node = FindTreeNode(nodes, name, Convert.ToInt32(index));
                    }
                    else {
                        node = FindTreeNode(nodes, name, fieldName, fieldValue);
                    }
                    if (node != null) {
                        matchedNodes.Add(node);
                    }
                }
                foreach (TreeNode n in matchedNodes) {
                    // A match shorter than the path means more segments follow. The rest keeps the
                    // "/" that ended the match: for "/Controllers/Name=Orders/Views/first()" the
                    // match is 25 characters long and the rest is "/Views/first()".
                    if (m.Length < path.Length) {
                        String rest = path.Substring(m.Length - 1);
                        if (rest == "/parent()") {
                            bag.Add(n.Parent);
                        }
                        else {
                            // Without drill-down the search stops at the first node that has not
                            // been loaded yet, so no new data is fetched; this return also skips
                            // any remaining matched nodes.
                            if (!drillDown && !IsInitialized(n)) {
                                return;
                            }
                            n.Expand();
                            SelectTreeViewNode(n.Nodes, rest, drillDown, bag);
                        }
                    }
                    else {
                        bag.Add(n);
                    }
                }
            }
        }

        /// <summary>
        /// Counts only siblings of the given type, from 0: among siblings [A, B, A], type A with
        /// index 1 gives the third node. An out-of-range index gives null, except Int32.MaxValue,
        /// which stands for last() and returns the last node of that type.
        /// </summary>
        static TreeNode FindTreeNode(TreeNodeCollection nodes, String enodeName, int index) {
            int i = 0;
            TreeNode lastMatch = null;
            foreach (TreeNode node in nodes) {
                ExplorerNode en = (ExplorerNode)node.Tag;
                if (en != null && en.Name == enodeName) {
                    lastMatch = node;
                    if (i++ == index) {
                        return node;
                    }
                }
            }
            if (lastMatch != null && index == Int32.MaxValue) {
                return lastMatch;
            }
            return null;
        }

        /// <summary>
        /// If a node at this level matches, it is collected and its branch is not searched further;
        /// otherwise every child collection is searched, so several matches from separate branches
        /// can be collected. Only nodes already in the tree are searched.
        /// </summary>
        static void FindTreeNodeAnywhere(TreeNodeCollection nodes, String enodeName, String keyFieldName, String keyFieldValue, List<TreeNode> bag) {
            TreeNode node = FindTreeNode(nodes, enodeName, keyFieldName, keyFieldValue);
            if (node == null) {
                foreach (TreeNode n in nodes) {
                    FindTreeNodeAnywhere(n.Nodes, enodeName, keyFieldName, keyFieldValue, bag);
                }
            }
            else {
                bag.Add(node);
            }
        }

        /// <summary>
        /// Returns the first node of the given type whose key value equals keyFieldValue, ignoring
        /// case; a node of that type must carry the key field, or the indexer throws. Untagged
        /// nodes are skipped.
        /// </summary>
        static TreeNode FindTreeNode(TreeNodeCollection nodes, String enodeName, String keyFieldName, String keyFieldValue) {
            foreach (TreeNode node in nodes) {
                ExplorerNode en = (ExplorerNode)node.Tag;
                if (node.Tag != null) {
                    if (en.Name == enodeName && String.Compare(Convert.ToString(en.Key[keyFieldName]), keyFieldValue, true) == 0) {
                        return node;
                    }
                    else if (enodeName == "Page" && enodeName == en.Name) {
                        // NOTE: this is a workaround for the 'Pages accessed via Containers' 
                        // pinning the issue here is that OnBeforeExpand event is not fired for Page nodes under the Containers node, 
                        // hence the need to fool the treeview into thinking that containers have been expanded 
                        // the 'else if' detection condition is to recognize direct children of the tabs (first level)
                        // the 'enodeName' check is to fail fast, as soon as the methods sees anything but a page
                        if (!node.IsExpanded) {
                            node.Expand();
                            node.Collapse();
                        }
                        TreeNode nestedMatch = FindTreeNode(node.Nodes, enodeName, keyFieldName, keyFieldValue);
                        if (nestedMatch != null) {
                            return nestedMatch;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts only "Field == 'value'" or "Field != 'value'" forming the whole string, compared
        /// ignoring case; any other form yields false. The field must exist in Key. With shared
        /// business rules enabled, an empty Handler counts as "SharedBusinessRules", so "Handler !=
        /// ''" is then true.
        /// </summary>
        internal bool EvaluateBoolean(String when) {
            Match m = Regex.Match(when, @"^\s*(?'Name'\w+)\s*(?'Operator'==|!=)\s*\'(?'Value'.*?)\'\s*$");
            if (!m.Success)
                return false;
            string name = m.Groups["Name"].Value;
            string value = Convert.ToString(this.Key[name]);
            string op = m.Groups["Operator"].Value;
            string expected = m.Groups["Value"].Value;
            if (name == "Handler") {
                if (String.IsNullOrEmpty(value) && VelsaLia.Generator.ProjectBuilder.Current.ReadVariable("$BLL_SharedBusinessRules") == "true") {
                    value = "SharedBusinessRules";
                }
            }
            return (op == "==" && value.Equals(expected, StringComparison.InvariantCultureIgnoreCase)) ||
                (op == "!=" && !value.Equals(expected, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// True only when the node's key has a non-null Path value; CreateNodeHierarchy arranges
        /// only such nodes.
        /// </summary>
        public bool SupportsHierarchy {
            get {
                Object value;
                this.Key.TryGetValue("Path", out value);
                return (value != null);
            }
        }
        /// <summary>
        /// One zero-length array serves every non-expandable node, since it holds no TreeNode that
        /// could belong to two collections.
        /// </summary>
        public static TreeNode[] EmptyNodeCollection = new TreeNode[0];

        internal bool CanDrop(ExplorerNode edragNode, out DragDropEffects supportedEffects) {
            return CanDrop(edragNode.Name, out supportedEffects);
        }
        internal bool CanDrop(String nodeName) {
            DragDropEffects e;
            return CanDrop(nodeName, out e);
        }
        /// <summary>
        /// Entries name a node type, optionally with a suffix: "View:move" allows move, "View:copy"
        /// allows copy, and a bare "View" or any other suffix allows both. When several entries
        /// match, the last one decides the effects.
        /// </summary>
        internal bool CanDrop(String nodeName, out DragDropEffects supportedEffects) {
            supportedEffects = DragDropEffects.None;
            bool found = false;
            String match = nodeName + ":";
            foreach (String d in this.Drop) {
                if (d == nodeName || d.StartsWith(match)) {
                    found = true;
                    if (d.EndsWith(":move")) {
                        supportedEffects = DragDropEffects.Move;
                    }
                    else if (d.EndsWith(":copy")) {
                        supportedEffects = DragDropEffects.Copy;
                    }
                    else {
                        supportedEffects = DragDropEffects.Move | DragDropEffects.Copy;
                    }
                }
            }
            return found;
        }
    }
}
