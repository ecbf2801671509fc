/*
 * Loads a data controller definition from an XML file into a read-only XPathDocument and binds the
 * prefix "c" to the definition's namespace, so queries such as "/c:dataController/c:views/c:view"
 * resolve.
 */
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Data {
    /// <summary>
    /// A data controller's definition, read with the "c" prefix bound to its namespace.
    /// </summary>
    public class ControllerConfiguration {
        public const string Namespace = "urn:schemas-velsalia-com:data-aquarium";

        private XPathNavigator _navigator;
        private XmlNamespaceManager _resolver;

        public ControllerConfiguration(string path) {
            _navigator = new XPathDocument(path).CreateNavigator();
            _resolver = new XmlNamespaceManager(_navigator.NameTable);
            // In XPath 1.0, an unprefixed name matches only elements with no namespace, so every
            // query must use "c:".
            _resolver.AddNamespace("c", Namespace);
        }

        public XPathNavigator Navigator {
            get { return _navigator; }
        }

        public IXmlNamespaceResolver Resolver {
            get { return _resolver; }
        }
    }
}
