/*
 * Adapts an XPath query over a project XML file to the ADO.NET command interface. The constructor
 * takes the document name, the parent selection and the row template from the controller's command
 * node. Before ExecuteNonQuery, callers set Select, Values, Yield and the template or
 * existing-node selections; before reading, they set Fields, Schema, Filter and Page. Every
 * expression is compiled against the same NamespaceManager, which supplies prefixes and variables
 * in place of DbParameters. Each use of the Builder property connects to the document again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Data;
using VelsaLia.Generator;

namespace VelsaLia.Designer {
    /// <summary>
    /// An XPath command of a designer data controller. Its definition is the &lt;command&gt; of
    /// the controller's view: "document" names the project document (Controllers, Application),
    /// &lt;text&gt; selects the rows, &lt;parent&gt; the node that new rows go to and
    /// &lt;template&gt; holds the new row. ExecuteNonQuery runs the operation (Yield) through the
    /// document's XmlBuilder, which logs it; ExecuteReader returns the rows with one column per
    /// field, filtered (Filter) and sorted as the page asks.
    /// </summary>
    public class XPathCommand : DbCommand {
        private XPathConnection _connection;
        /// <summary>
        /// The context of every compiled expression. Callers add variables here, since the
        /// parameter collection is not supported.
        /// </summary>
        private ControllerXPathContext _namespaceManager = new ControllerXPathContext();
        private List<XPathFieldValue> _values = new List<XPathFieldValue>();
        private string _document;
        private string _select;
        private string _parentSelect;
        private XPathNavigator _template;
        /// <summary>
        /// XML text that is parsed into the operation template only when Yield is NodeSet.
        /// </summary>
        private string _instanceTemplate;
        private string _selectExisting;
        private string _filter;
        private ViewPage _page;
        private DataTable _schema;
        /// <summary>
        /// Must be in the same order as the schema's columns, because field i fills column i of
        /// each row.
        /// </summary>
        private List<DataField> _fields;
        private XPathOperationYield _yield;

        public XPathCommand(XPathConnection connection) {
            _connection = connection;
            XPathNavigator command = connection.Controller.CommandNode;
            if (command != null) {
                IXmlNamespaceResolver resolver = connection.Controller.Configuration.Resolver;
                _document = command.GetAttribute("document", string.Empty);
                // string() yields an empty string when the command has no parent element.
                _parentSelect = (string)command.Evaluate("string(c:parent)", resolver);
                // The first element inside template, or null when there is none.
                _template = command.SelectSingleNode("c:template/*", resolver);
            }
        }

        public ControllerXPathContext NamespaceManager {
            get { return _namespaceManager; }
        }

        public List<XPathFieldValue> Values {
            get { return _values; }
        }

        public string Select {
            get { return _select; }
            set { _select = value; }
        }

        public string ParentSelect {
            get { return _parentSelect; }
        }

        public string SelectExisting {
            set { _selectExisting = value; }
        }

        public string InstanceTemplate {
            set { _instanceTemplate = value; }
        }

        public string Filter {
            set { _filter = value; }
        }

        public XPathOperationYield Yield {
            set { _yield = value; }
        }

        public CommandConfigurationType Configuration { get; set; }

        public string ControllerName { get; set; }

        public ViewPage Page {
            set { _page = value; }
        }

        public DataTable Schema {
            set { _schema = value; }
        }

        public List<DataField> Fields {
            set { _fields = value; }
        }

        /// <summary>
        /// Resolves the document name against the project folder; for example, Controllers becomes
        /// Controllers.xml there.
        /// </summary>
        private XmlBuilder Builder {
            get { return XmlBuilder.Connect(Path.Combine(ProjectBuilder.ProjectPath, _document + ".xml")); }
        }

        private XPathExpression Compile(string xpath) {
            XPathExpression expression = XPathExpression.Compile(xpath);
            // Without this context, prefixed names and variables in the expression could not be
            // resolved.
            expression.SetContext(_namespaceManager);
            return expression;
        }

        public override int ExecuteNonQuery() {
            XmlBuilder builder = Builder;
            // The template passed on depends on the yield: the parsed InstanceTemplate for
            // NodeSet, the command's template for Insert, and none otherwise.
            XPathNavigator template = null;
            if (_yield == XPathOperationYield.NodeSet) {
                XmlDocument instructions = new XmlDocument();
                instructions.LoadXml(_instanceTemplate);
                template = instructions.DocumentElement.CreateNavigator();
            }
            else if (_yield == XPathOperationYield.Insert) {
                template = _template;
            }
            int result = builder.Execute(_select, _namespaceManager, _values, _yield, template, _selectExisting, true);
            if (_yield == XPathOperationYield.Insert) {
                // Stores the new row's own key in NodeSet.LastInsertedIdentifier, or null when it
                // cannot be found.
                NodeSet.LastInsertedIdentifier = InsertedIdentifier(builder);
            }
            return result;
        }

        /// <summary>
        /// The own key (one not read through parent::) of the row just added under the parent.
        /// </summary>
        private string InsertedIdentifier(XmlBuilder builder) {
            // For an insert, Select names the parent, and the new row is taken to be its last
            // child element.
            XPathNavigator parent = builder.Navigator.SelectSingleNode(Compile(_select));
            XPathNavigator row = parent == null ? null : parent.SelectSingleNode("*[last()]");
            // Stays null when the parent, the row or the field list is missing.
            string identifier = null;
            if (row != null && _fields != null) {
                foreach (DataField field in _fields) {
                    // Keys read through parent:: belong to the parent, not the row. If several
                    // fields qualify, the last one in the field list wins.
                    if (field.IsPrimaryKey && !field.SelectExpression().Contains("parent::")) {
                        identifier = (string)row.Evaluate(Compile("string(" + field.SelectExpression() + ")"));
                    }
                }
            }
            return identifier;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
            // Clone copies the columns without the rows. Setting CaseSensitive makes the filter
            // and sort compare text case-sensitively.
            DataTable table = _schema.Clone();
            table.CaseSensitive = true;
            List<XPathExpression> selects = new List<XPathExpression>();
            foreach (DataField field in _fields) {
                selects.Add(Compile(field.SelectExpression()));
            }
            // Each node selected by Select becomes one row.
            XPathNodeIterator rows = Builder.Navigator.Select(Compile(_select));
            while (rows.MoveNext()) {
                DataRow row = table.NewRow();
                for (int i = 0; i < selects.Count; i++) {
                    row[i] = ReadValue(rows.Current, selects[i], table.Columns[i].DataType);
                }
                table.Rows.Add(row);
            }
            // Filter and sort run on the full table, and ToTable copies the remaining rows in
            // sorted order into the table that the reader walks. Without a page, no sort is
            // applied.
            DataView view = new DataView(table, _filter, _page == null ? null : _page.SortExpression, DataViewRowState.CurrentRows);
            return view.ToTable().CreateDataReader();
        }

        /// <summary>
        /// A missing node, an empty text of a typed field or a text that does not convert reads
        /// as no value.
        /// </summary>
        private static object ReadValue(XPathNavigator row, XPathExpression select, Type type) {
            object value;
            // A node-set expression takes the text of its first node. Any other expression, such
            // as count(c:field), is evaluated to its value, for example a double.
            if (select.ReturnType == XPathResultType.NodeSet) {
                XPathNavigator node = row.SelectSingleNode(select);
                if (node == null) {
                    return DBNull.Value;
                }
                value = node.Value;
            }
            else {
                value = row.Evaluate(select);
            }
            // String and object columns keep the text as it is, empty text included; for them,
            // only a missing node gives no value.
            if (type == typeof(string) || type == typeof(object)) {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            try {
                if (value is string && ((string)value).Length == 0) {
                    return DBNull.Value;
                }
                // XmlConvert accepts true, false, 1 and 0, and Convert.ChangeType does not accept
                // 1 or 0.
                if (type == typeof(bool) && value is string) {
                    return XmlConvert.ToBoolean((string)value);
                }
                // For example, the text 12 in an Int32 column gives 12, while the text abc throws
                // FormatException and gives no value.
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException) {
                return DBNull.Value;
            }
        }

        public override object ExecuteScalar() {
            using (DbDataReader reader = ExecuteReader()) {
                // Returns the first column of the first row, or null when no row matches.
                return reader.Read() ? reader[0] : null;
            }
        }

        /// <summary>
        /// Uses the same field as Select.
        /// </summary>
        public override string CommandText {
            get { return _select; }
            set { _select = value; }
        }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType {
            get { return CommandType.Text; }
            // The type is fixed, so any value set is ignored.
            set { }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection {
            get { return _connection; }
            set { _connection = (XPathConnection)value; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        protected override DbParameterCollection DbParameterCollection {
            get { throw new NotSupportedException("XPath commands take their variables through NamespaceManager."); }
        }

        protected override DbParameter CreateDbParameter() {
            throw new NotSupportedException("XPath commands take their variables through NamespaceManager.");
        }

        /// <summary>
        /// Both Cancel and Prepare do nothing.
        /// </summary>
        public override void Cancel() {
        }

        public override void Prepare() {
        }
    }
}
