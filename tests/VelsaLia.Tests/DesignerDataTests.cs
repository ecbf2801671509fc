using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// The designer's data controllers over the example project's Controllers.xml and
    /// Application.xml, through DesignerController as the Project Explorer uses it.
    /// </summary>
    public class DesignerDataTests
    {
        private readonly string _project;

        public DesignerDataTests()
        {
            _project = Installed.Example("Web Site Factory", "OrderDesk");
            new ProjectBuilder("Web Site Factory", "OrderDesk");
            Directory.CreateDirectory(ProjectContext.GetDataModelsPath());
            Reload();
        }

        private static void Reload()
        {
            XmlBuilder.ClearCache();
            XmlBuilder.Clear();
        }

        private static ViewPage Page(string controller, string sort, params string[] filter)
        {
            PageRequest request = new PageRequest { Controller = controller, View = "grid1", RequiresMetaData = true, SortExpression = sort, Filter = filter };
            return ((IDataController)new DesignerController()).GetPage(controller, "grid1", request);
        }

        private static string[] Column(ViewPage page, string field)
        {
            int index = page.Fields.IndexOf(page.FindField(field));
            return page.Rows.Select(row => Convert.ToString(row[index])).ToArray();
        }

        private static ActionResult Run(string controller, string command, string argument, params FieldValue[] values)
        {
            ActionArgs args = new ActionArgs { CommandName = command, CommandArgument = argument, Values = values };
            return ((IDataController)new DesignerController()).Execute(controller, "grid1", args);
        }

        /// <summary>
        /// A value of the row that the action leaves as it is.
        /// </summary>
        private static FieldValue Key(string name, object value)
        {
            return new FieldValue(name, value, value);
        }

        /// <summary>
        /// A node-set action as the explorer runs it, with the follow-up for the pages.
        /// </summary>
        private static int NodeSetAction(string controller, string action, string target, string path)
        {
            ActionArgs args = new ActionArgs { Controller = controller, CommandName = "NodeSet", CommandArgument = NodeSet.ActionToString(action, target, path) };
            int result = new DesignerController().ExecuteCustomCommand(args, null, XPathOperationYield.NodeSet);
            if (!string.IsNullOrEmpty(NodeSet.FollowupNodeSet))
            {
                if (result > 0)
                {
                    args.Controller = "Pages";
                    args.CommandArgument = NodeSet.FollowupNodeSet;
                    new DesignerController().ExecuteCustomCommand(args, null, XPathOperationYield.NodeSet);
                }
                NodeSet.FollowupNodeSet = null;
            }
            return result;
        }

        private static string[] Values(string document, string xpath)
        {
            XPathNavigator navigator = XmlBuilder.Connect(Path.Combine(ProjectBuilder.ProjectPath, document + ".xml")).Navigator;
            XmlNamespaceManager nm = new XmlNamespaceManager(navigator.NameTable);
            nm.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            nm.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            return navigator.Select(xpath, nm).Cast<XPathNavigator>().Select(n => n.Value).ToArray();
        }

        private int LogCount(string document)
        {
            string log = Path.Combine(_project, document + ".Log.xml");
            return File.Exists(log) ? new XPathDocument(log).CreateNavigator().Select("/*/*").Count : 0;
        }

        private const string CustomerFields = "/c:dataControllerCollection/c:dataController[@name='Customers']/c:fields/c:field/@name";

        [Fact]
        public void GetPageReturnsRowsSortedAndFiltered()
        {
            Assert.Equal(new[] { "SiteContent", "Orders", "Customers" }, Column(Page("Controllers", "Name desc"), "Name"));
            Assert.Equal(new[] { "City", "CompanyName", "CustomerID" }, Column(Page("Fields", "Name", "Controller:=Customers"), "Name"));
            ViewPage pages = Page("Pages", "Index desc", "Description:=null");
            Assert.Equal(new[] { "CustomerOrders", "Customers" }, Column(pages, "Name"));
            Assert.Equal(300, pages.Rows[0][pages.Fields.IndexOf(pages.FindField("Index"))]);
            Assert.Equal(new[] { "c100" }, Column(Page("Containers", null, "Page:=Home"), "ContainerId"));
            Assert.Equal(new[] { "Customers", "CustomerOrders" }, Column(Page("DataViews", null, "Controller:=Customers"), "Page"));
        }

        [Fact]
        public void InsertUpdateAndDeleteAreLoggedAndReplayedOnTheNextLoad()
        {
            string baseline = File.ReadAllText(Path.Combine(_project, "Controllers.xml"));
            Assert.Empty(Run("Fields", "Insert", null, new FieldValue("Controller", "Customers"), new FieldValue("Name", "Phone"), new FieldValue("Length", 24)).Errors);
            Assert.Empty(Run("Pages", "Update", null, Key("Name", "Home"), new FieldValue("Title", "Home", "Start")).Errors);
            Assert.Empty(Run("Controllers", "Delete", null, Key("Name", "SiteContent")).Errors);
            Assert.Equal(new[] { "CustomerID", "CompanyName", "City", "Phone" }, Values("Controllers", CustomerFields));
            Assert.Equal(new[] { "24" }, Values("Controllers", "//c:field[@name='Phone']/@length"));
            Assert.Equal(baseline, File.ReadAllText(Path.Combine(_project, "Controllers.xml")));
            Assert.Equal(2, LogCount("Controllers"));
            Assert.Equal(1, LogCount("Application"));

            Reload();
            Assert.Equal(new[] { "CustomerID", "CompanyName", "City", "Phone" }, Values("Controllers", CustomerFields));
            Assert.Equal(new[] { "Start" }, Values("Application", "//a:page[@name='Home']/@title"));
            Assert.Empty(Values("Controllers", "//c:dataController[@name='SiteContent']"));
            Assert.Equal(2, LogCount("Controllers"));
            Assert.Equal(1, LogCount("Application"));
        }

        [Fact]
        public void TheTextNullRemovesTheValue()
        {
            Assert.Empty(Run("Pages", "Update", null, Key("Name", "Home"), new FieldValue("Title", "Home", "null")).Errors);
            Assert.Empty(Values("Application", "//a:page[@name='Home']/@title"));
        }

        [Fact]
        public void AMissingLastStepOfAPlainPathIsAddedOnce()
        {
            string path = Path.Combine(_project, "Site.xml");
            File.WriteAllText(path, "<site><settings/></site>");
            XmlBuilder site = XmlBuilder.Connect(path);
            List<XPathFieldValue> values = new List<XPathFieldValue> { new XPathFieldValue(new FieldValue("Color", null, "red"), "settings/color") };
            site.Execute("/site", new ControllerXPathContext(), values, XPathOperationYield.Update, null, null, false);
            Assert.Equal("<site><settings><color>red</color></settings></site>", site.Document.OuterXml);
        }

        [Fact]
        public void DuplicateKeysAreRefused()
        {
            Assert.Equal(new List<string> { "Object already exists." }, Run("Fields", "Insert", null, new FieldValue("Controller", "Customers"), new FieldValue("Name", "City")).Errors);
            Assert.NotEmpty(Run("Fields", "Update", null, Key("Controller", "Customers"), new FieldValue("Name", "City", "CompanyName")).Errors);
            Assert.Equal(new[] { "CustomerID", "CompanyName", "City" }, Values("Controllers", CustomerFields));
            Assert.Empty(Run("Fields", "Update", null, Key("Controller", "Customers"), new FieldValue("Name", "City", "Town")).Errors);
            Assert.Equal(new[] { "CustomerID", "CompanyName", "Town" }, Values("Controllers", CustomerFields));
            Assert.Equal(1, LogCount("Controllers"));
        }

        [Fact]
        public void CustomCommandsReorderTheNode()
        {
            Func<string, string, string[]> move = (argument, field) =>
            {
                Assert.Empty(Run("Fields", "Custom", argument, Key("Controller", "Customers"), Key("Name", field)).Errors);
                return Values("Controllers", CustomerFields);
            };
            Assert.Equal(new[] { "CustomerID", "City", "CompanyName" }, move("MoveUp", "City"));
            Assert.Equal(new[] { "CompanyName", "CustomerID", "City" }, move("MakeFirst", "CompanyName"));
            Assert.Equal(new[] { "CustomerID", "CompanyName", "City" }, move("MoveDown", "CompanyName"));
            Assert.Equal(new[] { "CompanyName", "City", "CustomerID" }, move("MakeLast", "CustomerID"));
            Reload();
            Assert.Equal(new[] { "CompanyName", "City", "CustomerID" }, Values("Controllers", CustomerFields));
        }

        [Fact]
        public void DeleteRemovesTheDependentsThroughIntegrityActions()
        {
            Assert.Equal(2, Values("Controllers", "//c:dataController[@name='Customers']//c:dataField[@fieldName='City']").Length);
            Assert.Empty(Run("Fields", "Delete", null, Key("Controller", "Customers"), Key("Name", "City")).Errors);
            Assert.Empty(Values("Controllers", "//c:dataController[@name='Customers']//c:dataField[@fieldName='City']"));
            Assert.Empty(Run("Containers", "Delete", null, Key("Page", "Home"), Key("ContainerId", "c100")).Errors);
            Assert.Empty(Values("Application", "//a:page[@name='Home']//a:control"));
            Assert.Single(Values("Application", "//a:page[@name='Customers']/a:containers/a:container"));
            Reload();
            Assert.Empty(Values("Controllers", "//c:dataField[@fieldName='City']"));
            Assert.Empty(Values("Application", "//a:control"));
        }

        [Fact]
        public void InsertedRowGetsAGeneratedIdentifier()
        {
            ActionArgs args = new ActionArgs { CommandName = "Insert", LastCommandName = "New", Values = new[] { new FieldValue("Page", "Home") } };
            Assert.Empty(((IDataController)new DesignerController()).Execute("Containers", "createForm1", args).Errors);
            Assert.Equal("c101", NodeSet.LastInsertedIdentifier);
            Assert.Equal(new[] { "c100", "c101" }, Values("Application", "//a:page[@name='Home']/a:containers/a:container/@id"));
            Reload();
            Assert.Equal(new[] { "c100", "c101" }, Values("Application", "//a:page[@name='Home']/a:containers/a:container/@id"));
        }

        [Fact]
        public void NodeSetActionsMoveCopyRenameAndDelete()
        {
            const string orders = "/dataController/Orders";
            Assert.Equal(1, NodeSetAction("Fields", "copy", orders, "/dataController/Customers/field/City"));
            Assert.Equal(1, NodeSetAction("Fields", "copy", orders, "/dataController/Customers/field/City"));
            Assert.Equal("City1", NodeSet.NewIdentifier);
            Assert.Equal(1, NodeSetAction("Fields", "move", orders, "/dataController/Customers/field/CompanyName"));
            Assert.Equal(1, NodeSetAction("Fields", "before", "/dataController/Customers/field/CustomerID", "/dataController/Customers/field/City"));
            Assert.Equal(new[] { "City", "CustomerID" }, Values("Controllers", CustomerFields));
            Assert.Equal(0, NodeSetAction("Controllers", "rename", "/dataController/Customers", "Orders"));
            Assert.Equal(1, NodeSetAction("Controllers", "rename", "/dataController/Customers", "Clients"));
            Assert.True(NodeSet.LastAction.StartsWith("rename"));
            Assert.Equal(new[] { "Clients", "Clients" }, Values("Application", "//a:dataView[@controller!='Orders']/@controller"));
            Assert.Equal(1, NodeSetAction("Fields", "delete", "/dataController/Orders/field/City1", null));
            Assert.Equal(1, NodeSetAction("Pages", "move", "/page/Home", "/page/Customers"));
            Assert.Equal(new[] { "Home", "Home | Customers", "Home | Customers | Orders" }, Values("Application", "//a:page/@path"));
            Assert.Equal(1, NodeSetAction("Pages", "after", "/page/Home", "/page/CustomerOrders"));
            Assert.Equal(1, NodeSetAction("Controllers", "clone", orders, null));
            Assert.Equal("Orders1", NodeSet.NewIdentifier);
            Assert.Equal(1, NodeSetAction("Controllers", "configure", "/dataController/Orders1", "label=Copy; nativeSchema="));
            Assert.Equal(new[] { "Orders1", "Orders", "Copy" }, Values("Controllers", "//c:dataController[@name='Orders1']/@*"));
            Assert.Equal(1, NodeSetAction("Controllers", "generate", "/dataController/Orders1", "<dataController name=\"X\"><fields><field name=\"G\"/></fields></dataController>"));
            Reload();
            Assert.Equal(new[] { "Home", "Orders", "Home | Customers" }, Values("Application", "//a:page/@path"));
            Assert.Equal(new[] { "100", "200", "300" }, Values("Application", "//a:page/@index"));
            Assert.Equal(new[] { "Orders1", "Orders", "G" }, Values("Controllers", "//c:dataController[@name='Orders1']/@*|//c:dataController[@name='Orders1']//c:field/@name"));
            Assert.Equal(new[] { "OrderID", "CustomerID", "OrderDate", "City", "CompanyName" }, Values("Controllers", "//c:dataController[@name='Orders']/c:fields/c:field/@name"));
            Assert.Equal(new[] { "City", "CustomerID" }, Values("Controllers", "//c:dataController[@name='Clients']/c:fields/c:field/@name"));
            Assert.Equal(new[] { "Clients", "Clients" }, Values("Application", "//a:dataView[@controller!='Orders']/@controller"));
        }

        [Fact]
        public void SnapshotIsCachedAndLoadedFromTheCache()
        {
            string controllers = Path.Combine(_project, "Controllers.xml");
            File.WriteAllText(controllers, File.ReadAllText(controllers).Replace("data-aquarium\">", "data-aquarium\" snapshot=\"false\">"));
            Assert.Equal(3, Values("Controllers", "/c:dataControllerCollection/c:dataController").Length);
            Assert.Contains("snapshot=\"true\"", File.ReadAllText(Path.Combine(_project, "Controllers.Cache.xml")));
            File.WriteAllText(controllers, "<dataControllerCollection xmlns=\"urn:schemas-velsalia-com:data-aquarium\"/>");
            Reload();
            Assert.True(XmlBuilder.ConnectToControllers().IsSnapshot);
            Assert.Equal(3, Values("Controllers", "/c:dataControllerCollection/c:dataController").Length);
        }

        [Fact]
        public void NullableKeyMatchesTheNodeWithoutIt()
        {
            string folder = Path.Combine(Installed.LibraryRoot, "Designers", "Web Site Factory", "Controllers");
            File.WriteAllText(Path.Combine(folder, "AnyPages.xml"), File.ReadAllText(Path.Combine(folder, "Pages.xml"))
                .Replace("name=\"Pages\"", "name=\"AnyPages\"").Replace("isPrimaryKey=\"true\" allowNulls=\"false\"", "isPrimaryKey=\"true\""));
            string application = Path.Combine(_project, "Application.xml");
            File.WriteAllText(application, File.ReadAllText(application).Replace("<pages>", "<pages><page title=\"Group\"/>"));
            Assert.NotEmpty(Run("Pages", "Update", null, Key("Name", null), new FieldValue("Title", "Group", "Section")).Errors);
            Assert.Empty(Run("AnyPages", "Update", null, Key("Name", null), new FieldValue("Title", "Group", "Section")).Errors);
            Assert.Equal(new[] { "Section", "Home", "Customers", "Orders" }, Values("Application", "//a:page/@title"));
        }

        [Fact]
        public void FilterValuesAreInlinedAsLiterals()
        {
            Assert.Empty(Run("Pages", "Update", null, Key("Name", "Home"), new FieldValue("Title", "Home", "O'Neil's \"Desk\"")).Errors);
            Assert.Equal(new[] { "Home" }, Column(Page("Pages", null, "Title:=O'Neil's \"Desk\""), "Name"));
            Assert.Equal(new[] { "Customers" }, Column(Page("Pages", null, "Index:=200"), "Name"));
            Assert.Equal(new[] { "CustomerID" }, Column(Page("Fields", null, "Controller:=Customers", "IsPrimaryKey:=true"), "Name"));
        }

        [Fact]
        public void AnUnreadableDocumentIsReportedAndItsBaselineKept()
        {
            Values("Controllers", "/*");
            string baseline = Path.Combine(_project, "Controllers.Baseline.xml");
            string text = File.ReadAllText(baseline);
            File.WriteAllText(Path.Combine(_project, "Controllers.xml"), "<dataControllerCollection");
            Reload();
            Assert.NotEmpty(Run("Fields", "Insert", null, new FieldValue("Controller", "Customers"), new FieldValue("Name", "Phone")).Errors);
            Assert.Equal(text, File.ReadAllText(baseline));
        }

        [Fact]
        public void BaselineKeepsItsPagesAndPutsNewOnesUnderNewPages()
        {
            File.WriteAllText(Path.Combine(_project, "DataAquarium.Project.xml"), "<project xmlns=\"urn:schemas-velsalia-com:data-aquarium-project\"/>");
            Values("Application", "/*");
            string application = Path.Combine(_project, "Application.xml");
            File.WriteAllText(application, File.ReadAllText(application).Replace("title=\"Home\"", "title=\"Changed\"")
                .Replace("<pages>", "<pages><page name=\"Reports\" title=\"Reports\" path=\"Reports\" index=\"50\"/>"));
            Reload();
            Assert.Equal(new[] { "Home", "Customers", "Orders", "New Pages", "Reports" }, Values("Application", "//a:page/@title"));
            Assert.Equal(new[] { "100", "200", "300", "400", "500" }, Values("Application", "//a:page/@index"));
            Assert.Equal(new[] { "New Pages | Reports" }, Values("Application", "//a:page[@name='Reports']/@path"));
            Reload();
            Assert.Single(Values("Application", "//a:page[@title='New Pages']"));
        }

        [Fact]
        public void RevisedBaselinesReplaceOrAddControllers()
        {
            Values("Controllers", "/*");
            string models = ProjectContext.GetDataModelsPath();
            File.WriteAllText(Path.Combine(models, "Orders.baseline.xml"), "<!-- revised -->\n<dataController name=\"Orders\"><fields><field name=\"Revised\"/></fields></dataController>");
            File.WriteAllText(Path.Combine(models, "Suppliers.baseline.xml"), "<!-- revised -->\n<dataController name=\"Suppliers\"/>");
            Reload();
            Assert.Equal(new[] { "Revised" }, Values("Controllers", "//c:dataController[@name='Orders']/c:fields/c:field/@name"));
            Assert.Equal(new[] { "Customers", "Orders", "SiteContent", "Suppliers" }, Values("Controllers", "/c:dataControllerCollection/c:dataController/@name"));
        }
    }
}
