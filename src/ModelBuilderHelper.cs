/*
 * Exposes a COM-visible object that script in a hosted HTML page calls to read and write a data
 * model held as XML text. ModelJson's getter walks that XML with a navigator and writes JSON by
 * hand, and its setter deserializes JSON from the page and writes it back as XML in the data-model
 * namespace, stamping a modified time. Other members pass UI and validation requests to the owning
 * ModelBuilderForm, turn a model into command text through an XSLT run over the project's database
 * model, and scan the folder of Path for other *.model.xml files. OpenModel, CreateModel and
 * CreateOrUseExistingModel set static fields on ModelBuilderForm and then save and close the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Xsl;
using System.Xml;
using System.Xml.XPath;
using System.IO.Compression;
using VelsaLia.Generator;
using System.Linq;
using Ionic.Zip;
using System.Windows.Forms;
using System.Management;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace VelsaLia
{
    /// <summary>
    /// This class is sent to HtmlPage control as scripting context
    /// The functions in this class can be called directly from JavaScript
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ModelBuilderHelper
    {
        /// <summary>
        /// XML text of the current model; ModelJson's getter and ModelQuery read it, and
        /// ModelJson's setter or DataModel replace it.
        /// </summary>
        private string _dataModel;
        public ModelBuilderForm _form;
        /// <summary>
        /// Parses xml, ignoring whitespace and comments, moves to the element named root, and
        /// returns it wrapped in braces. Elements named in arrays become JSON arrays, and metadata
        /// adds a _type member to each array entry so JsonToXml can rebuild the element names.
        /// </summary>
        private string XmlToJson(string xml, string root, bool metadata, params string[] arrays)
        {
            XPathDocument document = new XPathDocument(XmlReader.Create(new StringReader(xml), new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }));
            XPathNavigator nav = document.CreateNavigator();

            // Descends through first children until the navigator sits on an element named root;
            // if none matches, the loop stops at the deepest first child and conversion starts
            // there.
            do
            {
            } while (nav.Name != root && nav.MoveToFirstChild());
            StringBuilder sb = new StringBuilder("{");
            // The recursive call writes "root": {...} inside the outer braces, so the result is an
            // object with one member named after root.
            XmlToJson(sb, nav, metadata, false, arrays);
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the node's string value as a JSON number if it parses as an int, as true or false
        /// if it parses as a bool, and otherwise as a quoted, escaped string. For example "42"
        /// gives 42, "True" gives true, and "4.5" gives "4.5" because only integers are tried.
        /// </summary>
        private void WriteJsonValue(StringBuilder sb, XPathNavigator nav)
        {
            string value = nav.ToString();
            int i;
            if (int.TryParse(value, out i))
            {
                sb.Append(i);
                return;
            }
            bool b;
            if (bool.TryParse(value, out b))
            {
                sb.Append(b.ToString().ToLower());
                return;
            }
            // The true argument makes the encoder add the surrounding double quotes.
            sb.Append(HttpUtility.JavaScriptStringEncode(value, true));
        }

        /// <summary>
        /// Writes the node at nav as a named member, or as a bare array item when isArrayMember is
        /// set, and then moves nav to its next sibling. It returns true when a sibling exists,
        /// after writing the separating comma, so the caller's loop goes on with that sibling.
        /// </summary>
        private bool XmlToJson(StringBuilder sb, XPathNavigator nav, bool metadata, bool isArrayMember, params string[] arrays)
        {
            bool hasNextSibling = false;
            bool array = arrays.Contains(nav.Name);
            // An array-listed element with attributes can't be a plain JSON array, so it is
            // written as its attributes followed by a member of the same name that holds its
            // children.
            bool forceArray = array && nav.HasAttributes;
            bool container = true;
            if (!forceArray)
            {
                if (!isArrayMember)
                {
                    sb.AppendFormat("\"{0}\": ", nav.Name);
                }
                // Peeks at the first child: a text child means the element is written as a bare
                // value instead of an object. The navigator then returns to the element.
                if (nav.MoveToFirstChild())
                {
                    if (nav.NodeType == XPathNodeType.Text)
                    {
                        container = false;
                    }
                    nav.MoveToParent();
                }
                if (container)
                {
                    sb.AppendLine(array ? "[" : "{");
                }
            }
            if (forceArray && isArrayMember)
            {
                sb.AppendLine("{");
            }
            bool first = true;
            // Array entries lose their element names in JSON, so with metadata on each entry
            // carries its name in _type, written first; JsonToXml reads it back to open the
            // element.
            if (metadata && isArrayMember)
            {
                sb.AppendFormat("\"_type\": \"{0}\"", nav.Name);
                first = false;
            }
            // Each attribute becomes a member with a scalar value; first keeps commas only between
            // members.
            if (nav.MoveToFirstAttribute())
            {
                for (bool hasAttribute = true; hasAttribute; hasAttribute = nav.MoveToNextAttribute())
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.AppendLine(",");
                    }
                    sb.AppendFormat("\"{0}\":", nav.Name);
                    WriteJsonValue(sb, nav);
                }
                // Moving to the parent of an attribute returns to its element.
                nav.MoveToParent();
                // Example: <columns a="1"><column/></columns> with columns listed in arrays and
                // not inside an array writes "a":1, then "columns": [ ... ] directly into the
                // enclosing object, with no braces of its own.
                if (forceArray)
                {
                    sb.AppendLine(",");
                    sb.AppendFormat("\"{0}\": [", nav.Name);
                    first = true;
                }
            }
            if (nav.MoveToFirstChild())
            {
                if (nav.NodeType == XPathNodeType.Text)
                {
                    WriteJsonValue(sb, nav);
                }
                else
                {
                    // Each call in the inner loop advances nav and writes its own comma, so the
                    // inner loop writes all remaining siblings and the outer MoveToNext then
                    // returns false.
                    for (bool hasNode = true; hasNode; hasNode = nav.MoveToNext())
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            sb.AppendLine(",");
                        }
                        // Children of an array-listed element are written as unnamed array
                        // members.
                        while (XmlToJson(sb, nav, metadata, array, arrays))
                        {
                        }
                    }
                }
                // Returns to the element so that the sibling check below moves across this element
                // and not across its children.
                nav.MoveToParent();
            }
            if (container)
            {
                sb.AppendLine(array ? "]" : "}");
            }
            if (forceArray && isArrayMember)
            {
                sb.AppendLine("}");
            }
            // Advancing here is what the caller's loop depends on; the comma is written only when
            // another sibling follows.
            if (nav.MoveToNext())
            {
                sb.AppendLine(",");
                hasNextSibling = true;
            }
            return hasNextSibling;
        }

        /// <summary>
        /// Round-trips the model between XML and JSON for the page; the getter lists the elements
        /// that become arrays.
        /// </summary>
        public string ModelJson
        {
            get
            {
                return XmlToJson(_dataModel, "dataModel", true, new string[] { "foreignKeys", "foreignKey", "columns", "details" });
            }
            set
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // JavaScriptSerializer turns JSON objects into Dictionary<string,object> and JSON
                // arrays into object[], which are the shapes JsonToXml casts to.
                object model = serializer.Deserialize(value, typeof(object));
                MemoryStream stream = new MemoryStream();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // CloseOutput is false so the MemoryStream stays open after the writer closes and
                // can be read back from the start.
                settings.CloseOutput = false;
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("dataModel", "urn:schemas-velsalia-com:data-model");
                Dictionary<string,object> dictionary = (Dictionary<string,object>) model;
                // The cast requires the top JSON value to be an object. Its modified member is
                // added or overwritten in sortable yyyy-MM-ddTHH:mm:ss local time and, as a
                // string, becomes an attribute of the root element.
                dictionary["modified"] = DateTime.Now.ToString("s");
                // The formula and where keys are written as child elements rather than attributes,
                // so their text can be wrapped in CDATA.
                JsonToXml(model, writer, "formula", "where");
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
                stream.Position = 0;
                StreamReader streamReader = new StreamReader(stream);
                string xml = streamReader.ReadToEnd();
                streamReader.Close();
                _dataModel = xml;
            }
        }

        /// <summary>
        /// Only string, int, double and bool count as simple; null and any other value are handled
        /// as nested content.
        /// </summary>
        private bool IsSimpleValue(object value)
        {
            return ((value is string) || (value is int) || (value is double) || (value is bool));
        }

        /// <summary>
        /// Reorders members so that simple values come before nested ones, keeping dictionary order
        /// within each group. XmlWriter needs all attributes of an element written before any of
        /// its children.
        /// </summary>
        private List<KeyValuePair<string, object>> ConvertToXmlCompatibleCollection(Dictionary<string, object> dictionary)
        {
            List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
            foreach (KeyValuePair<string, object> kvp in dictionary)
            {
                if (IsSimpleValue(kvp.Value))
                {
                    list.Add(kvp);
                }
            }
            foreach (KeyValuePair<string, object> kvp in dictionary)
            {
                if (!IsSimpleValue(kvp.Value))
                {
                    list.Add(kvp);
                }
            }
            return list;
        }

        /// <summary>
        /// Booleans are written in lowercase, the same form XmlToJson writes for JSON.
        /// </summary>
        private void WriteAttributeValue(XmlWriter writer, string name, object value)
        {
            if (value is bool)
            {
                value = value.ToString().ToLower();
            }
            writer.WriteAttributeString(name, value.ToString());
        }

        /// <summary>
        /// Writes each buffered value as a child element, using CDATA when the text contains
        /// '&lt;', a carriage return or a line feed. Clearing the buffer afterwards stops the same
        /// values from being written again at the next flush.
        /// </summary>
        private void WriteContentElements(XmlWriter writer, Dictionary<string, object> elements)
        {
            foreach (string key in elements.Keys)
            {
                string text = elements[key].ToString();
                if (Regex.IsMatch(text, "<|\\r|\\n"))
                {
                    writer.WriteStartElement(key);
                    writer.WriteCData(text);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteElementString(key, text);
                }
            }
            elements.Clear();
        }

        /// <summary>
        /// Writes one JSON object as XML. A _type member opens an element of that name, so it has
        /// to come before the other simple members, and XmlToJson writes it first. Simple members
        /// become attributes, or buffered child elements when named in contentElements. Nested
        /// members open an element named by their key only when no typed element is open.
        /// </summary>
        private void JsonToXml(object root, XmlWriter writer, params string[] contentElements)
        {
            bool typeElementOpen = false;
            Dictionary<string, object> buffered = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kvp in ConvertToXmlCompatibleCollection((Dictionary<string, object>)root))
            {
                if (kvp.Key == "_type")
                {
                    writer.WriteStartElement((string)kvp.Value);
                    typeElementOpen = true;
                }
                else if (IsSimpleValue(kvp.Value))
                {
                    if (contentElements.Contains(kvp.Key))
                    {
                        // Buffered rather than written at once, because attributes that come later
                        // in the list must still go on the open element.
                        buffered[kvp.Key] = kvp.Value;
                    }
                    else
                    {
                        WriteAttributeValue(writer, kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    // Buffered content is flushed before any child element opens, so it stays in
                    // the current element and not inside the child.
                    WriteContentElements(writer, buffered);
                    // Inside a typed element the key of a nested collection does not become an
                    // element. For example, {"_type":"foreignKey","columns":[...]} puts the column
                    // items straight inside foreignKey.
                    if (!typeElementOpen)
                    {
                        writer.WriteStartElement(kvp.Key);
                    }
                    if (kvp.Value is object[])
                    {
                        foreach (object o in (object[])kvp.Value)
                        {
                            JsonToXml(o, writer, contentElements);
                        }
                    }
                    else if (kvp.Value != null)
                    {
                        // For a nested object, simple members become attributes of the element
                        // just opened. Its other members are cast to arrays, and each is written
                        // under a child element named by its key.
                        foreach (KeyValuePair<string, object> nested in ConvertToXmlCompatibleCollection((Dictionary<string, object>)kvp.Value))
                        {
                            if (IsSimpleValue(nested.Value))
                            {
                                if (contentElements.Contains(nested.Key))
                                {
                                    buffered[nested.Key] = nested.Value;
                                }
                                else
                                {
                                    WriteAttributeValue(writer, nested.Key, nested.Value);
                                }
                            }
                            else
                            {
                                WriteContentElements(writer, buffered);
                                writer.WriteStartElement(nested.Key);
                                foreach (object o in (object[])nested.Value)
                                {
                                    JsonToXml(o, writer, contentElements);
                                }
                                writer.WriteEndElement();
                            }
                        }
                    }
                    if (!typeElementOpen)
                    {
                        WriteContentElements(writer, buffered);
                        writer.WriteEndElement();
                        typeElementOpen = false;
                    }
                }
            }
            // Flushes the content still buffered into the typed element before closing it.
            if (typeElementOpen)
            {
                WriteContentElements(writer, buffered);
                writer.WriteEndElement();
            }
        }
        

        public string DatabaseJson
        {
            get
            {
                // dataModel is itself in the array list here, so the root becomes an array, or an
                // attributes-plus-array pair when it has attributes.
                return XmlToJson(ProjectBuilder.Current.DatabaseModel, "dataModel", true, new string[] { "dataModel", "columns", "primaryKey", "foreignKeys", "foreignKey" });
            }
        }

        public bool MasterDetail
        {
            get
            {
                return ModelBuilderForm.MasterDetailEnabled;
            }
        }

        public string DataModel
        {
            get { return _dataModel; }
            set { _dataModel = value; }
        }

        public string Path { get; set; }

        public ModelBuilderHelper(ModelBuilderForm form)
        {
            _form = form;
        }

        public void Cancel()
        {
            _form.Close();
        }

        public string ModelQuery
        {
            get
            {
                return GetCommandTextFromModel(DataModel).Trim();
            }
        }

        public void UIState(string element, string state)
        {
            _form.UIState(element, state);
        }

        public bool HostedInVelsaLia { get { return true; } }

        /// <summary>
        /// Runs BusinessObjects2.xslt from the library's _System folder over the project's database
        /// model, with modelXML as the DataModelSample parameter. It returns the value of the first
        /// element named text found by following first children. It returns an empty string when
        /// there is no current project or database model, or when no such element is found.
        /// </summary>
        public string GetCommandTextFromModel(string modelXML)
        {
            if (ProjectBuilder.Current != null && !String.IsNullOrEmpty(ProjectBuilder.Current.DatabaseModel))
            {
                XslCompiledTransform transform = new XslCompiledTransform(ProjectBuilder.Current.EnableDebugging);
                XsltSettings settings = new XsltSettings();
                // Script blocks inside the stylesheet are allowed to run.
                settings.EnableScript = true;
                XsltArgumentList argList = new XsltArgumentList();
                argList.AddParam("DataModelSample", string.Empty, modelXML);
                argList.AddParam("DataModel", string.Empty, "required");
                transform.Load(System.IO.Path.Combine(ProjectBuilder.LibraryRoot, "_System", "BusinessObjects2.xslt"), settings, null);

                using (MemoryStream stream = new MemoryStream())
                {
                    using (StringReader reader = new StringReader(ProjectBuilder.Current.DatabaseModel))
                    {
                        using (XmlReader input = XmlReader.Create(reader))
                        {
                            using (XmlWriter output = XmlWriter.Create(stream))
                            {
                                transform.Transform(input, argList, output);
                            }
                        }
                    }
                    stream.Position = 0;
                    XPathDocument document = new XPathDocument(stream);
                    XPathNavigator nav = document.CreateNavigator();

                    // Only the chain of first children is searched; a text element anywhere else
                    // is not found.
                    while (nav.MoveToFirstChild())
                    {
                        if (nav.LocalName == "text")
                        {
                            return nav.Value;
                        }
                    }
                }
            }
            return "";
        }

        public bool Confirm(string message)
        {
            return MessageBox.Show(message, "VelsaLia", MessageBoxButtons.OKCancel) == DialogResult.OK;
        }

        public string ValidateFormula(string formula)
        {
            return _form.ValidateFormula(formula);
        }

        /// <summary>
        /// Converts only names written entirely in one case: it lowercases them, capitalizes the
        /// first letter, removes underscore runs while uppercasing the character that follows, and
        /// trims leftover underscores. For example, ORDER_DETAILS becomes OrderDetails and name_
        /// becomes Name. Mixed-case names such as OrderId come back unchanged, and a single letter
        /// is only lowercased.
        /// </summary>
        public string ToIdentifier(string name)
        {
            if (name.ToUpper() == name || name.ToLower() == name)
            {
                name = name.ToLower();
                if (name.Length > 1)
                {
                    name = name.Substring(0, 1).ToUpper() + Regex.Replace(name.Substring(1), "_+(.)", delegate(Match m) { return m.Groups[1].Value.ToUpper(); }).Trim('_');
                }
            }
            return name;
        }

        public object ValidateWhereClause(string whereClause)
        {
            return _form.ValidateWhereClause(whereClause);
        }

        public object ValidateFormatString(string dataFormatString, string dataType)
        {
            return _form.ValidateFormatString(dataFormatString, dataType);
        }

        public void RequiresIternetExplorer11()
        {
            _form.RequiresIternetExplorer11();
        }

        public string ValidateModelName(string name, bool ignoreSelf)
        {
            return _form.ValidateModelName(name, ignoreSelf);
        }

        /// <summary>
        /// Records the model name in a static field of ModelBuilderForm, then saves and closes the
        /// form.
        /// </summary>
        public void OpenModel(string modelName)
        {
            ModelBuilderForm.AutoOpenModel = modelName;
            _form.SaveAndClose(null, null);
        }

        public void CreateModel(string modelName, string tableName)
        {
            ModelBuilderForm.AutoOpenModel = modelName;
            ModelBuilderForm.AutoCreateModel = tableName;
            _form.SaveAndClose(null, null);
        }

        /// <summary>
        /// Checks modelName.model.xml in the folder of Path. If that file's base table, qualified
        /// by schema when one is set, equals tableName, it returns false and does nothing else.
        /// Otherwise it calls CreateModel and returns true, appending one underscore to the name
        /// when the file belongs to another table. Example: Orders.model.xml on dbo.Orders with
        /// tableName dbo.Customers creates Orders_.
        /// </summary>
        public bool CreateOrUseExistingModel(string modelName, string tableName)
        {
            bool createModel = true;
            bool sameTable = false;
            string sameTableModelFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_form._helper.Path), modelName + ".model.xml");
            if (File.Exists(sameTableModelFilePath))
            {
                XPathNavigator doc = new XPathDocument(new StringReader(File.ReadAllText(sameTableModelFilePath))).CreateNavigator().SelectSingleNode("/*");
                string schemaName = doc.GetAttribute("baseSchema", string.Empty);
                string tblName = doc.GetAttribute("baseTable", string.Empty);
                if (!String.IsNullOrEmpty(schemaName))
                {
                    tblName = schemaName + "." + tblName;
                }
                if (tblName != tableName)
                {
                    modelName += "_";
                }
                else
                {
                    sameTable = true;
                }
            }
            if (sameTable)
            {
                createModel = false;
            }
            else
            {
                CreateModel(modelName, tableName);
            }
            return createModel;
        }

        public string ModelName
        {
            get
            {
                return _form.ModelName;
            }
        }

        /// <summary>
        /// Returns JSON with thisModel and a list holding, for each *.model.xml in the folder of
        /// Path, the name without its suffix, the baseSchema and baseTable of the root element, and
        /// any detail links. Any file that throws while it is read or parsed is left out of the
        /// list.
        /// </summary>
        public string EnumerateModels()
        {
            JObject result = new JObject();
            JArray list = new JArray();
            result["list"] = list;
            result["thisModel"] = ModelName;
            foreach (string fileName in Directory.GetFiles(System.IO.Path.GetDirectoryName(_form._helper.Path), "*.model.xml"))
            {
                try
                {
                    XPathNavigator doc = new XPathDocument(new StringReader(File.ReadAllText(fileName))).CreateNavigator().SelectSingleNode("/*");
                    string name = System.IO.Path.GetFileName(fileName);
                    JObject model = JObject.FromObject(new
                    {
                        modelName = name.Substring(0, name.Length - ".model.xml".Length),
                        schema = doc.GetAttribute("baseSchema", string.Empty),
                        tableName = doc.GetAttribute("baseTable", string.Empty)
                    });
                    XmlNamespaceManager namespaces = new XmlNamespaceManager(doc.NameTable);
                    JArray details = new JArray();
                    // The prefix is bound to the same namespace URN that ModelJson's setter writes
                    // on the root element.
                    namespaces.AddNamespace("dm", "urn:schemas-velsalia-com:data-model");
                    XPathNodeIterator iterator = doc.Select("dm:details/dm:detail", namespaces);
                    while(iterator.MoveNext())
                    {
                        var detail = new {
                            fieldName = iterator.Current.GetAttribute("fieldName", string.Empty),
                            model = iterator.Current.GetAttribute("model", string.Empty),
                            filter = iterator.Current.GetAttribute("filterFields", string.Empty)
                        };
                        details.Add(JObject.FromObject(detail));
                    }
                    // The details member appears only for models that have at least one detail.
                    if (details.Count > 0) { model["details"] = details; }
                    list.Add(model);
                }
                catch(Exception)
                {
                }
            }
            return result.ToString();
        }
    }
}
