/*
 * Adds a text property that reads and replaces the wrapped node's string value.
 */
using System.Xml.XPath;

namespace VelsaLia.UI {
    public partial class DomNodeLite {
        public string text {
            get {
                return _navigator.Value;
            }
            set {
                _navigator.SetValue(value);
            }
        }
    }
}
