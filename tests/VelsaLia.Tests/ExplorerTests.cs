/*
 * Drives the main window's Project Explorer on the Ui thread with the example OrderDesk project
 * open, calling by reflection the same non-public handlers that keys, drags and menus reach. Each
 * test goes through Open, which calls Installed.Example, resets the static drop action, builds a
 * new ProjectContext, shows its form, opens the project, runs the test and always closes the form.
 * Helpers find tree nodes by a path of texts, press keys, choose context menu items and answer
 * modal dialogs from a timer. Results are then checked in the controllers XML, the application
 * XML, the change logs, the trees and the browser address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Data;
using VelsaLia.Designer;
using VelsaLia.Designer.Tools;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    /// <summary>
    /// The Project Explorer of the main window with the example project opened as the start page
    /// opens it, driven through the handlers that the keys, the mouse and the menus call.
    /// </summary>
    public class ExplorerTests
    {
        /// <summary>
        /// Explorer.DropAction is static, so it is reset here; otherwise a value left by an earlier
        /// test's drag could be read by the next one. The form is closed in finally, so a failing
        /// assertion does not leave the window open for the tests after it.
        /// </summary>
        private static void Open(Action<MainForm> test)
        {
            Ui.Run(() =>
            {
                Installed.Example("Web Site Factory", "OrderDesk");
                Explorer.DropAction = DragDropAction.None;
                ProjectContext.Current = new ProjectContext();
                MainForm form = ProjectContext.Current.MainForm;
                form.Show();
                try
                {
                    ProjectContext.Current.OpenProject("Web Site Factory", "OrderDesk");
                    test(form);
                }
                finally
                {
                    form.Close();
                }
            });
        }

        /// <summary>
        /// Selects the tab and returns its tree. Index 0 is Controllers and index 1 is Pages, as
        /// the first test asserts.
        /// </summary>
        private static MyTreeView Tab(MainForm form, int index)
        {
            form.TabControl.SelectedIndex = index;
            return (MyTreeView)form.SelectedTreeView;
        }

        /// <summary>
        /// The node at the path of texts, expanded, as each node on the way.
        /// </summary>
        private static TreeNode Node(TreeView tree, params string[] path)
        {
            TreeNodeCollection nodes = tree.Nodes;
            TreeNode node = null;
            foreach (string text in path)
            {
                // First throws when no child has the text, so a wrong path fails the test at this
                // step. Each node is expanded before the walk descends into its Nodes.
                node = nodes.Cast<TreeNode>().First(n => n.Text == text);
                node.Expand();
                nodes = node.Nodes;
            }
            return node;
        }

        private static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        /// <summary>
        /// The method is found by name and by the exact runtime type of e, among the non-public
        /// instance methods. For example, a KeyEventArgs selects OnKeyDown(KeyEventArgs). When
        /// nothing matches, GetMethod returns null and the Invoke call throws.
        /// </summary>
        private static void Raise(object target, string method, EventArgs e)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(target, new object[] { e });
        }

        private static void Key(MyTreeView tree, TreeNode node, Keys keys)
        {
            // The node is selected first because the key handler acts on the tree's selected node.
            tree.SelectedNode = node;
            Raise(tree, "OnKeyDown", new KeyEventArgs(keys));
        }

        /// <summary>
        /// Chooses the node's context menu item.
        /// </summary>
        private static void Menu(MyTreeView tree, TreeNode node, string text)
        {
            tree.SelectedNode = node;
            // Raising Opening first runs the strip's opening handlers for the selected node, as a
            // real right-click would, before the item is found by its text and clicked.
            Raise(tree.ContextMenuStrip, "OnOpening", new CancelEventArgs());
            tree.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Answers the dialogs that open next (message boxes, forms), each with its button of the
        /// next result.
        /// </summary>
        private static void Answer(params DialogResult[] results)
        {
            // Answer must be called before the action that opens the dialog, because a modal
            // dialog blocks the calling code until it closes. The timer still ticks every 100 ms
            // in the dialog's message loop.
            Queue<DialogResult> answers = new Queue<DialogResult>(results);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Each tick clicks at most one visible button whose text, without the & mnemonic,
                // equals the name of the next result, such as "Yes" or "OK". So Answer(OK, OK)
                // answers two dialogs in turn.
                foreach (Form form in Application.OpenForms)
                    foreach (Button button in form.Controls.OfType<Button>())
                        if (button.Text.Replace("&", string.Empty) == answers.Peek().ToString() && button.Visible)
                        {
                            answers.Dequeue();
                            // The timer is disposed before the last click, so no later tick calls
                            // Peek on the empty queue.
                            if (answers.Count == 0)
                                timer.Dispose();
                            button.PerformClick();
                            return;
                        }
            };
            timer.Start();
        }

        private static XPathNavigator ControllerNode(string xpath)
        {
            // Callers pass only the rest of the path after the dataController step, such as
            // "[@name='Customers']/c:fields/c:field[@name='City']". A null result means the node
            // is absent, which the Null assertions rely on.
            return ProjectContext.Current.SelectNodeFromController("/c:dataControllerCollection/c:dataController" + xpath);
        }

        private static XPathNavigator AppNode(string xpath)
        {
            XPathNavigator document = XmlBuilder.ConnectToApplication().Navigator;
            // The prefix "a" is bound to the application namespace used by every AppNode query.
            // SelectSingleNode returns null when nothing matches.
            XmlNamespaceManager resolver = new XmlNamespaceManager(document.NameTable);
            resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            return document.SelectSingleNode("/a:application" + xpath, resolver);
        }

        private static string Log(string document)
        {
            // The log of a document sits next to it in the project folder, so "Controllers" reads
            // Controllers.Log.xml.
            return File.ReadAllText(Path.Combine(Generator.ProjectBuilder.ProjectPath, document + ".Log.xml"));
        }

        [Fact]
        public void OpenedProjectShowsTabsAndControllersWithFieldsAndViews()
        {
            Open(form =>
            {
                Assert.Equal(new[] { "Controllers", "Pages" }, form.TabControl.TabPages.Cast<TabPage>().Select(t => t.Text));
                MyTreeView tree = Tab(form, 0);
                Assert.Equal(new[] { "Customers", "Orders", "SiteContent" }, Texts(tree.Nodes));
                Assert.Equal(new[] { "Fields", "Views" }, Texts(Node(tree, "Customers").Nodes));
                // Node walks down to one field and Parent.Nodes lists all its siblings in tree
                // order.
                Assert.Equal(new[] { "CustomerID", "CompanyName", "City" }, Texts(Node(tree, "Customers", "Fields", "City").Parent.Nodes));
                Assert.Equal(new[] { "grid1", "editForm1" }, Texts(Node(tree, "Customers", "Views", "grid1").Parent.Nodes));
                Assert.EndsWith("/_System/Designer.htm", form.Browser.Url.ToString());
            });
        }

        [Fact]
        public void ToolbarShowsTheActionsOfTheSelectedNodeThatItsConditionsAllow()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                foreach (string controller in new[] { "Orders", "Customers" })
                {
                    tree.SelectedNode = Node(tree, controller);
                    // RaiseIdle runs the Idle handlers synchronously, so any toolbar state they
                    // set is in place before the items are read below.
                    Application.RaiseIdle(EventArgs.Empty);
                    // Only available items that carry a Tag and a tool tip are counted, and the
                    // comparison is made by tool tip text in toolbar order.
                    string[] shown = form.ToolStrip.Items.Cast<ToolStripItem>().Where(i => i.Available && i.Tag != null && i.ToolTipText != null).Select(i => i.ToolTipText).ToArray();
                    // Both controllers show the six common actions, but only Customers adds "Edit
                    // Handler in Visual Studio".
                    Assert.Equal(new[] { "Designer", "Open", "Browse", "Define from SQL", "Define from Fields", "Detect Conflicts" }.Concat(controller == "Customers" ? new[] { "Edit Handler in Visual Studio" } : new string[0]), shown);
                }
            });
        }

        [Fact]
        public void F2RenamesFieldInControllersAndLog()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                TreeNode field = Node(tree, "Customers", "Fields", "CompanyName");
                Key(tree, field, Keys.F2);
                Assert.True(tree.LabelEdit);
                // The label is typed with spaces around it, and the field is then found as
                // "Company", so the new name is trimmed.
                tree.Controls.OfType<TextBox>().Single().Text = " Company ";
                field.EndEdit(false);
                Assert.NotNull(ControllerNode("[@name='Customers']/c:fields/c:field[@name='Company']"));
                Assert.Null(ControllerNode("[@name='Customers']/c:fields/c:field[@name='CompanyName']"));
                // The rename is logged in Controllers.Log.xml against the target path with the old
                // field name.
                Assert.Contains("<nodeSet action=\"rename\" target=\"/dataController/Customers/field/CompanyName\">", Log("Controllers"));
                Assert.Equal("Company", Node(Tab(form, 0), "Customers", "Fields", "Company").Text);
            });
        }

        [Fact]
        public void DeleteAsksThenRemovesField()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                // Answering No first shows the field is kept after the confirmation is declined.
                // The second Delete is answered Yes and removes it.
                Answer(DialogResult.No);
                Key(tree, Node(tree, "Customers", "Fields", "City"), Keys.Delete);
                Assert.NotNull(ControllerNode("[@name='Customers']/c:fields/c:field[@name='City']"));
                Answer(DialogResult.Yes);
                Key(tree, Node(tree, "Customers", "Fields", "City"), Keys.Delete);
                Assert.Null(ControllerNode("[@name='Customers']/c:fields/c:field[@name='City']"));
                Assert.DoesNotContain("City", Texts(Node(Tab(form, 0), "Customers", "Fields").Nodes));
            });
        }

        [Fact]
        public void SelectedFieldsCopiedAndPastedIntoAnotherController()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                TreeNode first = Node(tree, "Customers", "Fields", "CustomerID");
                TreeNode last = Node(tree, "Customers", "Fields", "City");
                tree.SelectedNode = last;
                // The range is given from last to first and still selects all three fields between
                // them.
                tree.SelectRange(last, first);
                Assert.Equal(3, tree.Selection.Count);
                Key(tree, last, Keys.Control | Keys.C);
                // Copying puts text on the clipboard in the node-set form that Explorer's regex
                // describes. Pasting it onto SiteContent adds the same fields there and leaves the
                // originals in Customers.
                Assert.Matches(Explorer.ClipboardNodeSetRegex, Clipboard.GetText());
                Key(tree, Node(tree, "SiteContent"), Keys.Control | Keys.V);
                foreach (string name in new[] { "CustomerID", "CompanyName", "City" })
                {
                    Assert.NotNull(ControllerNode("[@name='SiteContent']/c:fields/c:field[@name='" + name + "']"));
                    Assert.NotNull(ControllerNode("[@name='Customers']/c:fields/c:field[@name='" + name + "']"));
                }
            });
        }

        [Fact]
        public void RangeSelectedAcrossParentsTakesTheNodesOfItsKindBetween()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                TreeNode city = Node(tree, "Customers", "Fields", "City");
                TreeNode orderId = Node(tree, "Orders", "Fields", "OrderID");
                // City is the last field of Customers and OrderID the first field of Orders. The
                // nodes between them are of other kinds, such as views and controllers, so the
                // selection holds only the two fields.
                tree.SelectRange(city, orderId);
                Assert.Equal(new[] { city, orderId }, tree.Selection);
            });
        }

        /// <summary>
        /// Drags the node over the target's row at x (relative to the target's label), then drops it.
        /// </summary>
        private static DragEventArgs Drag(MyTreeView tree, TreeNode node, TreeNode target, int x, int keyState, bool drop)
        {
            // The point is 2 pixels below the top of the target's row, x pixels from its label,
            // and is converted to screen coordinates because DragEventArgs carries those. A
            // negative x, such as -25, points left of the label.
            System.Drawing.Point point = tree.PointToScreen(new System.Drawing.Point(target.Bounds.X + x, target.Bounds.Y + 2));
            // keyState 8 is the Ctrl key flag of DragEventArgs.KeyState, which the drop rules turn
            // into a copy.
            DragEventArgs e = new DragEventArgs(new DataObject(node), keyState, point.X, point.Y, DragDropEffects.All, DragDropEffects.None);
            // OnDragOver chooses the effect and the drop action. OnDragDrop runs only when drop is
            // true, so a call with false just reads the rules.
            Raise(tree, "OnDragOver", e);
            if (drop)
                Raise(tree, "OnDragDrop", e);
            return e;
        }

        [Fact]
        public void PageDraggedBeforeAnotherReordersPagesWithTheirChildren()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 1);
                Assert.Equal(new[] { "Home", "Customers" }, Texts(tree.Nodes));
                // Dropping Customers left of Home's label is a "before" drop, which moves
                // Customers ahead of Home.
                Drag(tree, Node(tree, "Customers"), Node(tree, "Home"), -25, 0, true);
                Assert.Equal("before", Explorer.DropAction.ToString().ToLower());
                // The tree is read again from the form after the drop, and that tree shows the new
                // order.
                tree = (MyTreeView)form.PagesTreeView;
                Assert.Equal(new[] { "Customers", "Home" }, Texts(tree.Nodes));
                // The child page CustomerOrders keeps its path under Customers, and the new order
                // is stored through each page's index attribute.
                Assert.Equal("Customers | Orders", AppNode("/a:pages/a:page[@name='CustomerOrders']/@path").Value);
                Assert.Equal("100", AppNode("/a:pages/a:page[@name='Customers']/@index").Value);
                Assert.NotNull(Node(tree, "Customers", "Orders"));
            });
        }

        [Fact]
        public void DropRulesChooseTheEffect()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                TreeNode field = Node(tree, "Customers", "Fields", "City");
                TreeNode orders = Node(tree, "Orders");
                // Onto a controller's label: moved into it, with Ctrl copied.
                Assert.Equal(DragDropEffects.Move, Drag(tree, field, orders, 2, 0, false).Effect);
                Assert.Equal(DragDropEffects.Copy, Drag(tree, field, orders, 2, 8, false).Effect);
                // Beside a field: before it; a field takes no views.
                Assert.Equal(DragDropEffects.Move, Drag(tree, field, Node(tree, "Customers", "Fields", "CustomerID"), -25, 0, false).Effect);
                Assert.Equal(DragDropAction.Before, Explorer.DropAction);
                // A view dragged onto a field gets no effect at all.
                Assert.Equal(DragDropEffects.None, Drag(tree, Node(tree, "Customers", "Views", "grid1"), field, 2, 0, false).Effect);
                // A controller only moves among controllers.
                Assert.Equal(DragDropEffects.Move, Drag(tree, Node(tree, "SiteContent"), orders, 2, 8, false).Effect);
                tree = Tab(form, 1);
                // A page is not dropped into a page under it.
                Assert.Equal(DragDropEffects.None, Drag(tree, Node(tree, "Customers"), Node(tree, "Customers", "Orders"), 2, 0, false).Effect);
            });
        }

        [Fact]
        public void CloneFromTheMenuAddsACopyOfTheController()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                // The clone asks for confirmation, which is answered Yes. The copy is named
                // Customers1 and listed right after Customers.
                Answer(DialogResult.Yes);
                Menu(tree, Node(tree, "Customers"), "Clone");
                Assert.NotNull(ControllerNode("[@name='Customers1']/c:fields/c:field[@name='CompanyName']"));
                Assert.Equal(new[] { "Customers", "Customers1", "Orders", "SiteContent" }, Texts(Tab(form, 0).Nodes));
            });
        }

        [Fact]
        public void AddContentInsertsContainerUserControlAndControl()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 1);
                // Add Content opens two dialogs, answered OK in turn. The control is placed into a
                // container of the Home page, with Home as its user control, and markup is added
                // to that user control's body.
                Answer(DialogResult.OK, DialogResult.OK);
                Menu(tree, Node(tree, "Home"), "Add Content");
                XPathNavigator control = AppNode("/a:pages/a:page[@name='Home']/a:controls/a:control[@controlId='TextBlock']");
                Assert.Equal("Home", control.GetAttribute("userControl", string.Empty));
                string container = control.GetAttribute("container", string.Empty);
                Assert.NotNull(AppNode("/a:pages/a:page[@name='Home']/a:containers/a:container[@id='" + container + "']"));
                Assert.Contains("<div id=\"TextBlock\" class=\"text-block\">\n  <h2>Text Block</h2>", AppNode("/a:userControls/a:userControl[@name='Home']/a:body").Value);
                // Under the page, the tree shows the container, by its id, and the control inside
                // it.
                Assert.Equal("TextBlock", Node(tree, "Home", container, "TextBlock").Text);
                Answer(DialogResult.OK, DialogResult.OK);
                Menu(tree, Node(tree, "Home"), "Add Content");
                // The second insert is named TextBlock1 because TextBlock is already taken.
                Assert.NotNull(AppNode("/a:pages/a:page[@name='Home']/a:controls/a:control[@controlId='TextBlock1']"));
            });
        }

        [Fact]
        public void ConfigurePageOpensItsFormThatSavesThePage()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 1);
                Menu(tree, Node(tree, "Customers"), "Configure Page");
                // The menu click has returned while the form is open, so the form is shown
                // modelessly and its controls can be filled in here before OK is clicked.
                ConfigurePageForm page = Application.OpenForms.OfType<ConfigurePageForm>().Single();
                page.Controls.OfType<TextBox>().First().Text = "Our Customers";
                CheckedListBox dataViews = page.Controls.OfType<CheckedListBox>().Single();
                dataViews.SetItemChecked(dataViews.Items.IndexOf("Orders"), true);
                page.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                Assert.Equal("Our Customers", AppNode("/a:pages/a:page[@name='Customers']/@title").Value);
                Assert.NotNull(AppNode("/a:pages/a:page[@name='Customers']/a:dataViews/a:dataView[@controller='Orders']"));
                Assert.Contains("Orders", Texts(Node(form.PagesTreeView, "Customers").Nodes));
            });
        }

        [Fact]
        public void BrowseGeneratesTheProjectThenEditOpensTheHandlerInVisualStudio()
        {
            // The stub named in DevEnvFileName writes its log to devenv.log in HOME. Deleting the
            // file first lets the wait loop below see only the log written by this run.
            string log = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "devenv.log");
            File.Delete(log);
            Properties.Settings.Default["DevEnvFileName"] = Path.Combine(Installed.Repo, "stubs", "devenv", "devenv");
            Open(form =>
            {
                // The project's site is not served here: the preview's tests serve it.
                string project = Path.Combine(Generator.ProjectBuilder.ProjectPath, "DataAquarium.Project.xml");
                // Setting run to false keeps generation from serving the site.
                File.WriteAllText(project, File.ReadAllText(project).Replace("run=\"true\"", "run=\"false\""));
                MyTreeView tree = Tab(form, 0);
                Menu(tree, Node(tree, "Customers"), "View in Browser");
                // The generation runs on the private _generation thread. Join waits up to 120
                // seconds and returns false on timeout, which fails the assertion.
                Thread generation = (Thread)typeof(ProjectContext).GetField("_generation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ProjectContext.Current);
                Assert.True(generation.Join(120000));
                Assert.Contains("key output=\"{$AppFolder}/Bin/{$Namespace}.snk\"", ProjectContext.Current.Log);
                Assert.True(File.Exists(Path.Combine(Generator.ProjectBuilder.ProjectPath, "WebSite", "Bin", "OrderDesk.snk")));
                Menu(tree, Node(tree, "Customers"), "Edit Handler in Visual Studio");
                // Waits at most 100 times 100 ms, about 10 seconds, for the stub to write its log.
                for (int i = 0; i < 100 && !File.Exists(log); i++)
                    Thread.Sleep(100);
                Assert.EndsWith("Rules\\CustomersBusinessRules.cs", File.ReadAllText(log).Trim());
            });
        }

        [Fact]
        public void PagesNestByTheirPathAfterThePageReportsAChange()
        {
            Open(form =>
            {
                foreach (string[] page in new[] { new[] { "Lines", "Customers | Orders | Lines" }, new[] { "Other", "Customersx" } })
                {
                    // Two pages are inserted straight through the designer's data controller, each
                    // with a name, a path and index 400. "Customers | Orders | Lines" names the
                    // pages it nests under. "Customersx" only starts with Customers, so it stays
                    // at the top level.
                    ActionArgs args = new ActionArgs { CommandName = "Insert", LastCommandName = "New", Values = new[] { new FieldValue("Name", page[0]), new FieldValue("Path", page[1]), new FieldValue("Index", 400) } };
                    Assert.Empty(((IDataController)new DesignerController()).Execute("Pages", "createForm1", args).Errors);
                }
                TreeView tree = Tab(form, 1);
                // The tree is refreshed only after this report of the insert.
                ProjectContext.Current.RefreshTreeViewNode("Pages", "createForm1", "Insert", "[]", string.Empty);
                Assert.Equal(new[] { "Home", "Customers", "Customersx" }, Texts(tree.Nodes));
                Assert.Equal("Lines", Node(tree, "Customers", "Orders", "Lines").Text);
                // The node's ExplorerNode tag keeps the page name as its TextIdentifier.
                Assert.Equal("Lines", ((ExplorerNode)Node(tree, "Customers", "Orders", "Lines").Tag).TextIdentifier);
            });
        }

        [Fact]
        public void AddressesOfTheDesignerPageAndTheExplorerFollowEachOther()
        {
            Open(form =>
            {
                MyTreeView tree = Tab(form, 0);
                // Return on a field opens the designer page with the explorer node, controller,
                // view and object named in the query string.
                Key(tree, Node(tree, "Customers", "Fields", "City"), Keys.Return);
                string page = form.Browser.Url.ToString();
                Assert.EndsWith("/_System/Designer.htm?_explorerNode=Field&_controller=Fields&_view=editForm1&Controller=Customers&Name=City&_ObjectTitle=City", page);
                // Navigating to another field's address selects the matching node in the tree.
                form.Browser.Navigate(page.Replace("Controller=Customers&Name=City", "Controller=Orders&Name=OrderDate").Replace("=City", "=OrderDate"));
                Assert.Same(Node(tree, "Orders", "Fields", "OrderDate"), tree.SelectedNode);
                // Inspect, given a page's data view, switches the form to the Pages tree and
                // selects the data view node there. The browser then shows that page's editor.
                Assert.True(ProjectContext.Current.Inspect("div.page[name=CustomerOrders] div.dataView[controller=Orders]"));
                Assert.Same(form.PagesTreeView, form.SelectedTreeView);
                Assert.Equal("Orders", form.PagesTreeView.SelectedNode.Text);
                Assert.Contains("_controller=Pages&_view=editForm1&Name=CustomerOrders&", form.Browser.Url.ToString());
                // A rule without a priority counts as priority zero.
                string rules = Path.Combine(Installed.LibraryRoot, "_Explorer", "VelsaLia.Explorer.xml");
                File.WriteAllText(rules, File.ReadAllText(rules).Replace(" priority=\"1\"", string.Empty));
                // The configuration is reset after the rules file is edited, so the next Inspect
                // matches the changed rules and selects Home, as the following assertions expect.
                Explorer.ResetConfiguration();
                Assert.True(ProjectContext.Current.Inspect("div.page[name=Home] div.dataView[controller=Customers]"));
                Assert.Equal("Home", form.PagesTreeView.SelectedNode.Text);
            });
        }
    }
}
