namespace VelsaLia.Designer {
    
    public class ContextVariable : System.Xml.Xsl.IXsltContextVariable {
        private string _name;
        private System.Xml.XPath.XPathResultType _type;
        private object _value;
        public string Name {
            get {
                return _name;
            }
        }
        public object Value {
            get {
                return _value;
            }
        }
        public string ValueAsString {
            get {
                string valueAsString = System.Convert.ToString(Value);
                if ((this.Value is System.Boolean)) {
                    valueAsString = valueAsString.ToLower();
                }
                return valueAsString;
            }
        }

        public ContextVariable(string name, object value) {
            _name = name;
            this.AssignValue(value);
        }

        public void AssignValue(object value) {
            if ((value == null)) {
                _type = System.Xml.XPath.XPathResultType.String;
                _value = string.Empty;
                return;
            }
            if ((System.DBNull.Value.Equals(value) == true)) {
                _type = System.Xml.XPath.XPathResultType.String;
                _value = string.Empty;
                return;
            }
            if ((value is string)) {
                _type = System.Xml.XPath.XPathResultType.String;
                _value = value;
                return;
            }
            if ((value is System.DateTime)) {
                _type = System.Xml.XPath.XPathResultType.String;
                _value = ((System.DateTime)(value)).ToString("o");
                return;
            }
            if ((value is bool)) {
                _type = System.Xml.XPath.XPathResultType.Boolean;
                _value = value;
                return;
            }
            _type = System.Xml.XPath.XPathResultType.Number;
            _value = System.Convert.ToDouble(value);
        }

        object System.Xml.Xsl.IXsltContextVariable.Evaluate(System.Xml.Xsl.XsltContext xsltContext) {
            return this.Value;
        }

        bool System.Xml.Xsl.IXsltContextVariable.IsLocal {
            get {
                return false;
            }
        }

        bool System.Xml.Xsl.IXsltContextVariable.IsParam {
            get {
                return false;
            }
        }

        System.Xml.XPath.XPathResultType System.Xml.Xsl.IXsltContextVariable.VariableType {
            get {
                return _type;
            }
        }
    }

    public class ContextVariableList : System.Collections.Generic.SortedDictionary<string, ContextVariable> {
        public ContextVariableList() {
        }
    }

    public class ControllerXPathContext : System.Xml.Xsl.XsltContext, System.Xml.Xsl.IXsltContextFunction {
        public class XPathJoinFunction : System.Xml.Xsl.IXsltContextFunction {
            System.Xml.XPath.XPathResultType[] System.Xml.Xsl.IXsltContextFunction.ArgTypes {
                get {
                    System.Xml.XPath.XPathResultType[] argTypes = new System.Xml.XPath.XPathResultType[2];
                    argTypes[0] = System.Xml.XPath.XPathResultType.String;
                    argTypes[1] = System.Xml.XPath.XPathResultType.String;
                    return argTypes;
                }
            }

            object System.Xml.Xsl.IXsltContextFunction.Invoke(System.Xml.Xsl.XsltContext xsltContext, object[] args, System.Xml.XPath.XPathNavigator docContext) {
                System.Xml.XPath.XPathNodeIterator iterator = (args[0] as System.Xml.XPath.XPathNodeIterator);
                string delimiter = (args[1] as string);
                if ((iterator != null)) {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    while (iterator.MoveNext()) {
                        if ((sb.Length > 0)) {
                            sb.Append(delimiter);
                        }
                        sb.Append(iterator.Current.Value);
                    }
                    return sb.ToString();
                }
                return string.Empty;
            }

            int System.Xml.Xsl.IXsltContextFunction.Maxargs {
                get {
                    return 2;
                }
            }

            int System.Xml.Xsl.IXsltContextFunction.Minargs {
                get {
                    return 2;
                }
            }

            System.Xml.XPath.XPathResultType System.Xml.Xsl.IXsltContextFunction.ReturnType {
                get {
                    return System.Xml.XPath.XPathResultType.String;
                }
            }
        }

        public const string VelsaLiaGeneratorNamespace = "urn:schemas-velsalia-com:xpath-extensions";
        private ContextVariableList _variables;
        private System.Xml.XPath.XPathNodeIterator _iterator;
        private System.Xml.XPath.XPathExpression _selectSelfExpression;
        private bool _suppressExceptions;
        public ContextVariableList Variables {
            get {
                return _variables;
            }
        }
        public System.Xml.XPath.XPathNodeIterator Iterator {
            get {
                return _iterator;
            }
            set {
                _iterator = value;
            }
        }

        public ControllerXPathContext() : 
                base(new System.Xml.NameTable()) {
            this.AddNamespace("velsalia", VelsaLiaGeneratorNamespace);
            _selectSelfExpression = System.Xml.XPath.XPathExpression.Compile("self::*");
            _variables = new ContextVariableList();
        }

        public void AddVariable(string name, object value) {
            _variables.Add(name, new ContextVariable(name, value));
        }

        public void CopyVariables(ControllerXPathContext context) {
            _variables.Clear();
            foreach (ContextVariable v in context._variables.Values) {
                _variables.Add(v.Name, v);
            }
        }

        public bool SuppressExceptions {
            get {
                return _suppressExceptions;
            }
            set {
                _suppressExceptions = value;
            }
        }

        public override string LookupNamespace(string prefix) {
            if ((prefix == string.Empty)) {
                return string.Empty;
            }
            string space = base.LookupNamespace(this.NameTable.Get(prefix));
            if ((space == null)) {
                if ((this._suppressExceptions == false)) {
                    throw new System.Xml.Xsl.XsltException(("Undeclared namespace prefix - " + prefix), null);
                }
            }
            return space;
        }
        public override System.Xml.Xsl.IXsltContextFunction ResolveFunction(string prefix, string name, System.Xml.XPath.XPathResultType[] ArgTypes) {
            switch (name) {
                case "current":
                    return this;
                case "join":
                    return new XPathJoinFunction();
                default:
                    return null;
            }
        }

        public override System.Xml.Xsl.IXsltContextVariable ResolveVariable(string prefix, string name) {
            ContextVariable value;
            if ((this._variables.TryGetValue(name, out value) == false)) {
                value = new ContextVariable(name, string.Empty);
            }
            return value;
        }

        public override bool Whitespace {
            get {
                return true;
            }
        }

        public override int CompareDocument(string baseUri, string nextbaseUri) {
            return 0;
        }

        public override bool PreserveWhitespace(System.Xml.XPath.XPathNavigator node) {
            return true;
        }

        System.Xml.XPath.XPathResultType[] System.Xml.Xsl.IXsltContextFunction.ArgTypes {
            get {
                return new System.Xml.XPath.XPathResultType[0];
            }
        }

        object System.Xml.Xsl.IXsltContextFunction.Invoke(System.Xml.Xsl.XsltContext xsltContext, object[] args, System.Xml.XPath.XPathNavigator docContext) {
            return this.Iterator.Current.Select(this._selectSelfExpression);
        }

        int System.Xml.Xsl.IXsltContextFunction.Maxargs {
            get {
                return 0;
            }
        }

        int System.Xml.Xsl.IXsltContextFunction.Minargs {
            get {
                return 0;
            }
        }

        System.Xml.XPath.XPathResultType System.Xml.Xsl.IXsltContextFunction.ReturnType {
            get {
                return System.Xml.XPath.XPathResultType.NodeSet;
            }
        }
    }
}
