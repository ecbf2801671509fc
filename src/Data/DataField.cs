using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Data {
    /// <summary>
    /// A field of a data controller, read from its &lt;field&gt; element. The "select" attribute
    /// is the expression that reads the field from a row.
    /// </summary>
    public class DataField {
        private string _name;
        private string _type;
        private bool _isPrimaryKey;
        private bool _allowNulls;
        private string _select;

        public DataField(XPathNavigator field, IXmlNamespaceResolver resolver) {
            _name = field.GetAttribute("name", string.Empty);
            _type = field.GetAttribute("type", string.Empty);
            if (string.IsNullOrEmpty(_type)) {
                _type = "String";
            }
            _isPrimaryKey = field.GetAttribute("isPrimaryKey", string.Empty) == "true";
            _allowNulls = field.GetAttribute("allowNulls", string.Empty) != "false";
            _select = field.GetAttribute("select", string.Empty);
        }

        public string Name {
            get { return _name; }
        }

        public string Type {
            get { return _type; }
        }

        public bool IsPrimaryKey {
            get { return _isPrimaryKey; }
        }

        public bool AllowNulls {
            get { return _allowNulls; }
        }

        public string SelectExpression() {
            return _select;
        }
    }
}
