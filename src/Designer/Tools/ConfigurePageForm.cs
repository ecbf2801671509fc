/*
 * Edits one page node of the application document and writes the edits back as data-controller
 * commands rather than changing the XML directly. The constructor fills a text box for each
 * property from the page's lower-case attributes. It also checks each controller that already has
 * a data view on the page. Save then sends one Pages update and, for each controller, inserts or
 * deletes DataViews rows to match the checks. Errors from all commands are gathered and shown
 * together before the explorer's Pages node is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Data;

namespace VelsaLia.Designer.Tools {
    /// <summary>
    /// Configures a page of Application.xml: its title, path, description and roles, and the data
    /// controllers that it shows in data views. OK saves the changes through the designer's data
    /// controllers (Pages, DataViews), which log them, and refreshes the explorer.
    /// </summary>
    public class ConfigurePageForm : Form {
        /// <summary>
        /// The order sets the order of the boxes and of the update's field values. Each name in
        /// lower case is the page attribute it edits; for example, Roles reads and writes roles.
        /// </summary>
        static string[] Properties = { "Title", "Path", "Description", "Roles" };

        string _pageName;
        XPathNavigator _page;
        XmlNamespaceManager _resolver;
        Dictionary<string, TextBox> _values = new Dictionary<string, TextBox>();
        CheckedListBox _dataViews = new CheckedListBox();

        public ConfigurePageForm(string pageName, XPathNavigator page, XPathNodeIterator controllers) {
            _pageName = pageName;
            _page = page;
            // The prefix "a" is bound here for the dataView queries in DataViewIds.
            _resolver = new XmlNamespaceManager(page.NameTable);
            _resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            Text = String.Format("Configure Page \"{0}\"", pageName);
            ClientSize = new Size(420, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            int top = 10;
            foreach (string name in Properties) {
                Label label = new Label();
                label.Text = name + ":";
                label.SetBounds(10, top + 3, 90, 20);
                TextBox box = new TextBox();
                box.SetBounds(100, top, 310, 22);
                // A page without the attribute shows an empty box.
                box.Text = page.GetAttribute(name.ToLower(), String.Empty);
                _values[name] = box;
                Controls.Add(label);
                Controls.Add(box);
                top += 30;
            }
            Label dataViews = new Label();
            dataViews.Text = "Data views:";
            dataViews.SetBounds(10, top + 3, 90, 20);
            _dataViews.SetBounds(100, top, 310, 150);
            _dataViews.CheckOnClick = true;
            while (controllers.MoveNext()) {
                string controller = controllers.Current.GetAttribute("name", String.Empty);
                // Checked when the page already has at least one data view for this controller.
                _dataViews.Items.Add(controller, DataViewIds(controller).Count > 0);
            }
            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(254, 296, 75, 26);
            // The form closes after Save even when errors were reported.
            ok.Click += delegate {
                Save();
                Close();
            };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(335, 296, 75, 26);
            cancel.Click += delegate {
                Close();
            };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { dataViews, _dataViews, ok, cancel });
        }

        /// <summary>
        /// Returns the ids of every dataView under the page's dataViews whose controller attribute
        /// equals the name, or an empty list when there are none.
        /// </summary>
        List<string> DataViewIds(string controller) {
            List<string> ids = new List<string>();
            XPathNodeIterator views = _page.Select(String.Format("a:dataViews/a:dataView[@controller='{0}']", controller), _resolver);
            while (views.MoveNext()) {
                ids.Add(views.Current.GetAttribute("id", String.Empty));
            }
            return ids;
        }

        void Save() {
            List<string> errors = new List<string>();
            List<FieldValue> values = new List<FieldValue>();
            // Name carries the page's name in both value positions. Each property pairs the
            // attribute as stored now with the trimmed text of its box.
            values.Add(new FieldValue("Name", _pageName, _pageName));
            foreach (string name in Properties) {
                values.Add(new FieldValue(name, _page.GetAttribute(name.ToLower(), String.Empty), _values[name].Text.Trim()));
            }
            Execute("Pages", "editForm1", "Update", values.ToArray(), errors);
            for (int i = 0; i < _dataViews.Items.Count; i++) {
                string controller = (string)_dataViews.Items[i];
                List<string> ids = DataViewIds(controller);
                // A checked controller with no view yet gets one grid1 view titled with the pretty
                // form of its name. A checked controller that already has views is left unchanged.
                if (_dataViews.GetItemChecked(i) && ids.Count == 0) {
                    Execute("DataViews", "createForm1", "Insert", new FieldValue[] {
                        new FieldValue("Page", _pageName), new FieldValue("Controller", controller),
                        new FieldValue("View", "grid1"), new FieldValue("Text", NodeSet.PrettyText(controller)) }, errors);
                }
                else if (!_dataViews.GetItemChecked(i)) {
                    // An unchecked controller loses every view it has on the page, so a page with
                    // two grids of it loses both; with none, nothing runs.
                    foreach (string id in ids) {
                        Execute("DataViews", "editForm1", "Delete", new FieldValue[] {
                            new FieldValue("Page", _pageName, _pageName), new FieldValue("DataViewId", id, id) }, errors);
                    }
                }
            }
            // A failing command does not stop the later ones, and all messages appear in one box.
            if (errors.Count > 0) {
                MessageBox.Show(String.Join(Environment.NewLine, errors.ToArray()), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Explorer.RefreshTreeViewNode("Pages", "editForm1", "Update", "[]", String.Empty);
        }

        /// <summary>
        /// Each call uses a new DesignerController. Insert runs as after New, while Update and
        /// Delete run as after Edit. Any errors in the result are appended to the shared list.
        /// </summary>
        static void Execute(string controller, string view, string commandName, FieldValue[] values, List<string> errors) {
            ActionArgs args = new ActionArgs();
            args.CommandName = commandName;
            args.LastCommandName = commandName == "Insert" ? "New" : "Edit";
            args.Values = values;
            IDataController dataController = new DesignerController();
            errors.AddRange(dataController.Execute(controller, view, args).Errors);
        }
    }
}
