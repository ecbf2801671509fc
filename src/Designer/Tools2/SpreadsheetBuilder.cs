/*
 * Runs an external xlsu.exe tool against the project's design spreadsheet and turns rows of a
 * design dataset into an XML change log. Execute(string) refuses to run while ProjectBuilder is
 * busy, copies a template spreadsheet into the project if none exists and the user agrees, then
 * queues a thread-pool worker that starts xlsu with an action flag, the spreadsheet path and the
 * schema path while ProjectBuilder is locked. GenerateLog reads the schema's table entries for one
 * file and loads the dataset the first time a table matches. For each row it finds or creates the
 * matching node in the data document, writes an Update entry, and groups the touched nodes by
 * parent for a final merge. The TRACE symbol makes the Trace.WriteLine calls below compile.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.IO;
using VelsaLia.Generator;
using System.Windows.Forms;

namespace VelsaLia.Designer.Tools2 {
    public class SpreadsheetBuilder {

        /// <summary>
        /// Resolves under $LibraryRoot, for example "DataAquarium" gives
        /// &lt;LibraryRoot&gt;\Premium\DataAquarium.Schema.xml.
        /// </summary>
        public static string SchemaPath(string name) {
            return Path.Combine(ProjectBuilder.Current.ReadVariable("$LibraryRoot"), String.Format(@"Premium\{0}.Schema.xml", name));
        }

        /// <summary>
        /// Unlike SchemaPath, this resolves under $ProjectPath, giving
        /// &lt;ProjectPath&gt;\DataAquarium.DataSet.xml for "DataAquarium".
        /// </summary>
        public static string DataSetPath(string name) {
            return Path.Combine(ProjectBuilder.Current.ReadVariable("$ProjectPath"), String.Format(@"{0}.DataSet.xml", name));
        }

        public SpreadsheetBuilder()
		{

		}

        /// <summary>
        /// Checks the same project file that Execute creates from the template.
        /// </summary>
        public bool SpreadsheetExists() {
            return File.Exists(Path.Combine(ProjectBuilder.Current.ReadVariable("$ProjectPath"), @"DataAquarium.Design.xlsx"));
        }

        /// <summary>
        /// Returns true once work is queued, not when xlsu finishes; false if busy, if the user
        /// declines, or if the template is missing. An action outside the switch still creates the
        /// spreadsheet and returns true without queuing anything.
        /// </summary>
        public bool Execute(string action) {
            if (ProjectBuilder.IsBusy) {
                MessageBox.Show("Please wait for the current operation to complete.");
                return false;
            }
            string spreadsheet = Path.Combine(ProjectBuilder.Current.ReadVariable("$ProjectPath"), @"DataAquarium.Design.xlsx");
            if (!File.Exists(spreadsheet))
            {
                if (action == "Merge")
                {
                    // Merge asks about moving designer customization into the spreadsheet instead
                    // of the plain create prompt, and creates the spreadsheet if the user agrees.
                    if (MessageBox.Show("Project customization done in Designer will be transfered into the spreadsheet and removed from designer change logs. The backup of the change logs and designer spreadsheet will be created in the root of your project.\n\nContinue?", "Code OnTime Designer", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    {
                        return false;
                    }
                }
                else if (MessageBox.Show("The designer spreadsheet does not exist in your project. Create?", "Code OnTime Designer", MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return false;
                }

                string src = Path.Combine(ProjectBuilder.Current.ReadVariable("$LibraryRoot"), @"Premium\DataAquarium.Design.xlsx");
                if (!File.Exists(src)) {
                    MessageBox.Show(String.Format("Template '{0} was not found.", src), "Code OnTime Designer", MessageBoxButtons.OK);
                    return false;
                }
                // File.Copy does not overwrite, which is fine here because this branch runs only
                // when the target is absent; attributes are reset to Normal so a read-only flag on
                // the template does not carry over.
                File.Copy(src, spreadsheet);
                FileInfo info = new FileInfo(spreadsheet);
                info.Attributes = FileAttributes.Normal;
            }
            // Every action uses the DataAquarium schema.
            string schema = SpreadsheetBuilder.SchemaPath("DataAquarium");
            // Action names map to xlsu flags: Start -e, Refresh -u, RefreshAndSync -us, Sync -s,
            // Merge -m.
            switch (action)
            {
                case "Start":
                    System.Threading.ThreadPool.QueueUserWorkItem(Execute, new XlsuArgs("-e", spreadsheet, schema));
                    break;
                case "Refresh":
                    System.Threading.ThreadPool.QueueUserWorkItem(Execute, new XlsuArgs("-u", spreadsheet, schema));
                    break;
                case "RefreshAndSync":
                    System.Threading.ThreadPool.QueueUserWorkItem(Execute, new XlsuArgs("-us", spreadsheet, schema));
                    break;
                case "Sync":
                    System.Threading.ThreadPool.QueueUserWorkItem(Execute, new XlsuArgs("-s", spreadsheet, schema));
                    break;
                case "Merge":
                    // Before running -m, the current Controllers.xml is written out as
                    // Controllers.Merge.xml, synchronously on the calling thread.
                    XmlBuilder xmlBuilder = XmlBuilder.Connect(Path.Combine(ProjectBuilder.Current.ReadVariable("$ProjectPath"), "Controllers.xml"));
                    File.WriteAllText(Path.Combine(ProjectBuilder.Current.ReadVariable("$ProjectPath"), "Controllers.Merge.xml"), xmlBuilder.Navigator.OuterXml);
                    System.Threading.ThreadPool.QueueUserWorkItem(Execute, new XlsuArgs("-m", spreadsheet, schema));
                    break;
            }
            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread; the lock is released in finally, so it is freed even if
        /// locating or starting the process throws.
        /// </summary>
        protected void Execute(object args) {
            XlsuArgs xlsuArgs = (XlsuArgs)args;
            ProjectBuilder.Lock();
            try {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"xlsu.exe");
                if (!File.Exists(exe)) {
                    // When xlsu.exe is not beside the application, a path relative to the base
                    // directory is tried instead; whether it exists is not checked.
                    exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\xlsu\bin\debug\xlsu.exe");
                }
                Process p = new Process();
                p.StartInfo.FileName = exe;
                p.StartInfo.UseShellExecute = false;
                // Paths are quoted so spaces survive, e.g. -u "C:\My
                // Project\DataAquarium.Design.xlsx"
                // "<LibraryRoot>\Premium\DataAquarium.Schema.xml".
                p.StartInfo.Arguments = String.Format("{0} \"{1}\" \"{2}\"", xlsuArgs.Action, xlsuArgs.Path, xlsuArgs.Schema);
                p.StartInfo.RedirectStandardOutput = true;
                // Each output line goes to ProjectBuilder's handler; this needs the redirection
                // set above and UseShellExecute false.
                p.OutputDataReceived += new DataReceivedEventHandler(ProjectBuilder.Current.process_OutputDataReceived);
                if (p.Start()) {
                    p.BeginOutputReadLine();
                    // Waits at most 600000 ms, which is ten minutes; after the timeout the process
                    // is not killed, only the Process object is closed.
                    p.WaitForExit(600000);
                }
                p.Close();
            } finally {
                ProjectBuilder.Unlock();
            }
        }

        /// <summary>
        /// Trims first and matches only exact lowercase words: " no " becomes "false", but "Yes" is
        /// returned unchanged.
        /// </summary>
        public string ConvertStringToValue(string s) {
            s = s.Trim();
            switch (s) {
                case "yes": return "true";
                case "no": return "false";
            }
            return s;
        }

        /// <summary>
        /// Returns null if either the schema or dataset file is missing; otherwise a navigator over
        /// a log document, which holds only the root element when no table matches. It edits
        /// dataNavigator by appending template nodes and changes nm's namespaces and variables.
        /// </summary>
        public XPathNavigator GenerateLog(XPathNavigator dataNavigator, ControllerXPathContext nm, string filename) {
            string schemaPath = SpreadsheetBuilder.SchemaPath("DataAquarium");
            if (!File.Exists(schemaPath)) return null;
            string dataSetPath = SpreadsheetBuilder.DataSetPath("DataAquarium");
            if (!File.Exists(dataSetPath)) return null;
            MemoryStream ms = new MemoryStream();
            XmlWriterSettings ws = new XmlWriterSettings();
            // Keeping the stream open lets tw.Close flush without closing ms, which is read back
            // at the end.
            ws.CloseOutput = false;
            XmlWriter tw = XmlWriter.Create(ms, ws);
            tw.WriteStartElement("log", "urn:schemas-velsalia-com:xml-builder");
            System.Data.DataSet ds = null;
            XPathDocument schemaDoc = new XPathDocument(schemaPath);
            XPathNavigator schemaNavigator = schemaDoc.CreateNavigator().SelectSingleNode("/*");
            // The schema root's namespaces are registered on nm so prefixed schema XPaths resolve,
            // and are also declared on the log root.
            IDictionary<string, string> namespaces = schemaNavigator.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);
            foreach (string prefix in namespaces.Keys)
            {
                nm.AddNamespace(prefix, namespaces[prefix]);
                tw.WriteAttributeString("xmlns", prefix, null, namespaces[prefix]);
            }
            // Tables match on file name only, e.g. C:\p\Controllers.xml selects
            // table[@file='Controllers.xml'].
            XPathNodeIterator tableIterator = schemaNavigator.Select(String.Format("/schema/table[@file='{0}']", Path.GetFileName(filename)));
            while (tableIterator.MoveNext()) {
                // The dataset is loaded at most once, and only when some table matches.
                if (ds == null) {
                    Trace.WriteLine("Loading the design dataset...");
                    ds = new System.Data.DataSet();
                    ds.ReadXml(dataSetPath);
                }
                System.Data.DataTable dt = ds.Tables[tableIterator.Current.GetAttribute("name", String.Empty)];
                if (dt != null) {
                    Trace.WriteLine(String.Format("Processing {0}...", dt.TableName));
                    // Builds a key predicate; with select "/a/b" and key fields @x (name x) and @y
                    // (name y, optional) the result is "/a/b[@x=$x and (@y=$y or true())]".
                    StringBuilder sb = new StringBuilder(tableIterator.Current.GetAttribute("select", String.Empty));
                    sb.Append("[");
                    XPathNodeIterator primaryKeyIterator = tableIterator.Current.Select("fields/field[@isKey='true']");
                    bool firstField = true;
                    while (primaryKeyIterator.MoveNext()) {
                        if (firstField)
                            firstField = false;
                        else
                            sb.Append(" and ");
                        bool optional = (primaryKeyIterator.Current.GetAttribute("optional", String.Empty) == "true");
                        if (optional)
                            sb.Append("(");
                        sb.AppendFormat("{0}=${1}", primaryKeyIterator.Current.GetAttribute("select", String.Empty), primaryKeyIterator.Current.GetAttribute("name", String.Empty));
                        if (optional)
                            sb.Append(" or true())");
                    }
                    sb.Append("]");
                    List<NodeSet> nodeSets = new List<NodeSet>();

                    foreach (System.Data.DataRow dr in dt.Rows) {
                        // Variables are cleared so only this row's key values are bound when the
                        // selector is evaluated.
                        nm.Variables.Clear();
                        XPathExpression selector = dataNavigator.Compile(sb.ToString());
                        primaryKeyIterator = tableIterator.Current.Select("fields/field[@isKey='true']");
                        while (primaryKeyIterator.MoveNext()) {
                            String name = primaryKeyIterator.Current.GetAttribute("name", String.Empty);
                            nm.AddVariable(name, dr[name]);
                        }
                        selector.SetContext(nm);

                        // Only the first matching node is used.
                        XPathNavigator n = dataNavigator.SelectSingleNode(selector);
                        if (n == null) {
                            // With no match, the template's inner XML is appended to the container
                            // found by its select, and the container's last child is taken as the
                            // new node.
                            XPathNavigator template = tableIterator.Current.SelectSingleNode("template");
                            if (template != null) {
                                XPathExpression templateSelect = dataNavigator.Compile(template.GetAttribute("select", String.Empty));
                                templateSelect.SetContext(nm);
                                XPathNavigator container = dataNavigator.SelectSingleNode(templateSelect);
                                if (container != null) {
                                    container.AppendChild(template.InnerXml);
                                    n = container.SelectSingleNode("child::*[last()]");
                                    if (n != null) {
                                        primaryKeyIterator = tableIterator.Current.Select("fields/field[@isKey='true']", nm);
                                        while (primaryKeyIterator.MoveNext()) {
                                            String xpath = primaryKeyIterator.Current.GetAttribute("select", String.Empty);
                                            String name = primaryKeyIterator.Current.GetAttribute("name", String.Empty);
                                            // Only key fields whose select begins with "@" are
                                            // written, as attributes named after the "@": "@name"
                                            // sets attribute name from the row.
                                            if (xpath.StartsWith("@"))
                                            {
                                                n.CreateAttribute(null, xpath.Substring(1), null, Convert.ToString(dr[name]));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (n != null) {
                            // Each entry is c (y=Update) holding s, with the predicate in p and
                            // one v per bound key variable, then d with one f per non-key field.
                            tw.WriteStartElement("c", "urn:schemas-velsalia-com:xml-builder");
                            tw.WriteAttributeString("y", "Update");
                            tw.WriteStartElement("s", "urn:schemas-velsalia-com:xml-builder");
                            tw.WriteAttributeString("p", selector.Expression);
                            foreach (String name in nm.Variables.Keys) {
                                ContextVariable variable = nm.Variables[name];
                                tw.WriteStartElement("v", "urn:schemas-velsalia-com:xml-builder");
                                tw.WriteAttributeString("n", variable.Name);
                                tw.WriteAttributeString("v", variable.ValueAsString);
                                tw.WriteEndElement();
                            }
                            tw.WriteEndElement();
                            tw.WriteStartElement("d", "urn:schemas-velsalia-com:xml-builder");
                            XPathNodeIterator fieldIterator = tableIterator.Current.Select("fields/field[not(@isKey='true')]");
                            while (fieldIterator.MoveNext()) {
                                String name = fieldIterator.Current.GetAttribute("name", String.Empty);
                                String text = Convert.ToString(dr[name]);
                                // The Lock column and empty values are skipped; DBNull converts to
                                // an empty string, so null cells produce no f element.
                                if (!name.Equals("Lock", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(text)) {
                                    tw.WriteStartElement("f", "urn:schemas-velsalia-com:xml-builder");
                                    tw.WriteAttributeString("p", fieldIterator.Current.GetAttribute("select", String.Empty));
                                    // Cell text passes through ConvertStringToValue, so yes/no
                                    // become true/false.
                                    tw.WriteAttributeString("v", ConvertStringToValue(text));
                                    tw.WriteEndElement();
                                }
                            }
                            tw.WriteEndElement();
                            tw.WriteEndElement();
                            // The casts to XmlNode require dataNavigator to be backed by an
                            // XmlDocument.
                            XmlNode parent = ((XmlNode)n.UnderlyingObject).ParentNode;
                            NodeSet nodeSet = null;
                            // A linear reference comparison keeps one NodeSet per distinct parent
                            // node.
                            foreach (NodeSet ns in nodeSets) {
                                if (Object.ReferenceEquals(ns.Parent, parent)) {
                                    nodeSet = ns;
                                    break;
                                }
                            }
                            if (nodeSet == null) {
                                nodeSet = new NodeSet(parent);
                                nodeSets.Add(nodeSet);
                            }
                            nodeSet.AddChild((XmlNode)n.UnderlyingObject);
                        }
                    }

                    // Merge runs once per parent group, after every row of the table has been
                    // matched.
                    foreach (NodeSet ns in nodeSets) {
                        ns.Merge();
                    }
                }
            }
            tw.WriteEndElement();
            tw.Close();
            // Rewinding is needed because writing left the stream positioned at its end.
            ms.Position = 0;
            XPathDocument doc = new XPathDocument(ms);
            return doc.CreateNavigator();
        }
 
	}
}
