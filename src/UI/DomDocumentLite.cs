/*
 * Wraps an XmlDocument in COM-visible objects with DOM-style members that read and write through
 * XPathNavigator. DomDocumentLite parses XML, builds one XmlNamespaceManager from the root element
 * and passes it to every DomNodeLite it creates, so prefixes registered at load resolve in queries
 * from any node. readProperty and writeProperty take simple paths, and the static Write creates
 * missing elements along the way. Transforms and saves to project folders are handed to
 * ProjectContext.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VelsaLia.UI {
    [ComVisible(true)]
    public partial class DomNodeLite {
        /// <summary>
        /// Navigator positioned on the wrapped node; edits made through it change the underlying
        /// XmlDocument.
        /// </summary>
        private XPathNavigator _navigator;
        private XmlNamespaceManager _nm;
        public DomNodeLite(XPathNavigator navigator, XmlNamespaceManager nm) {
            _navigator = navigator;
            _nm = nm;
        }
        public object selectNodes(string xpath) {
            throw new Exception("This code is never called");
        }

        /// <summary>
        /// Returns null when there is no navigator or no match; the XPath is evaluated relative to
        /// this node.
        /// </summary>
        public DomNodeLite selectSingleNode(string xpath) {
            if (_navigator == null) {
                return null;
            }
            DomNodeLite node = null;
            XPathNavigator xpn = _navigator.SelectSingleNode(xpath, _nm);
            if (xpn != null) {
                node = new DomNodeLite(xpn, _nm);
            }
            return node;
        }
        public string getAttribute(string name) {
            // Reads only attributes in no namespace; a missing attribute gives an empty string
            // rather than null.
            return _navigator.GetAttribute(name, string.Empty);
        }
        public void setAttribute(string name, string value) {
            // MoveToAttribute moves this node's own navigator, so MoveToParent must follow;
            // without it, later calls would act on the attribute instead of the element.
            if (_navigator.MoveToAttribute(name, string.Empty)) {
                _navigator.SetValue(value);
                _navigator.MoveToParent();
            }
            else {
                _navigator.CreateAttribute(string.Empty, name, string.Empty, value);
            } 
        }
        /// <summary>
        /// Gives the string value of the first match, such as an element's text or an attribute's
        /// value; defaultValue is returned only when nothing matches.
        /// </summary>
        public string readProperty(string xpath, string defaultValue) {
            XPathNavigator xpn = _navigator.SelectSingleNode(xpath, _nm);
            return xpn == null ? defaultValue : xpn.Value;
        }
        public void writeProperty(string xpath, string value) {
            DomDocumentLite.Write(_navigator, _nm, xpath, value);
        }
        public DomNodeLite appendChild(string xml) {
            // AppendChild adds the parsed fragment as a last child and leaves the navigator on
            // this node; the result wraps this node's first element child, or is null if there is
            // none.
            _navigator.AppendChild(xml);
            var children = _navigator.SelectChildren(XPathNodeType.Element);
            if (children.MoveNext()) {
                return new DomNodeLite(children.Current, _nm);
            }
            return null;
        }
    }

    [ComVisible(true)]
    public class DomDocumentLiteList {
        private List<DomNodeLite> _list;
        public DomDocumentLiteList() { 
            _list = new List<DomNodeLite>();
        }

        public DomNodeLite get(int index) {
            return _list[index];
        }

        public void Add(DomNodeLite node) {
            _list.Add(node);
        }

        public int length {
            get {
                return _list.Count;
            }
        }
    }

    [ComVisible(true)]
    public class DomDocumentLite {
        /// <summary>
        /// All three stay null until loadXML runs; most members then return null or empty, but
        /// readProperty and writeProperty need a loaded document.
        /// </summary>
        XmlDocument _document = null;
        XPathNavigator _navigator = null;
        XmlNamespaceManager _nm = null;

        public string url {
            get {
                return _url;
            }
        }

        private string _url = null;
        public DomDocumentLite() {
        }

        /// <summary>
        /// The path is kept even when the file does not exist; then nothing is parsed and any
        /// earlier content remains.
        /// </summary>
        public void load(string path) {
            _url = path;
            if (File.Exists(path)) {
                loadXML(File.ReadAllText(path));
            }
        }

        public void loadXML(string xml) {
            _document = new XmlDocument();
            _document.LoadXml(xml);
            _navigator = _document.CreateNavigator();
            _nm = new XmlNamespaceManager(_document.NameTable);
            // Only the root element is visited, so one namespace is registered: the root's own,
            // under its prefix or, without one, the first letter of its name. For example, a root
            // project element in namespace urn:a maps p to urn:a, so queries use /p:project.
            var nodes = _navigator.Select("/*");
            while (nodes.MoveNext()) {
                var node = nodes.Current;
                _nm.AddNamespace(String.IsNullOrEmpty(node.Prefix)
                    ? node.Name.Substring(0, 1) : node.Prefix, node.NamespaceURI);
            }
        }

        public DomDocumentLiteList selectNodes(string xpath) {
            if (_navigator == null) {
                return null;
            }
            var list = new DomDocumentLiteList();
            // Clone gives each wrapper its own navigator, since the iterator reuses Current as it
            // advances.
            var nodes = _navigator.Select(xpath, _nm);
            while (nodes.MoveNext()) {
                list.Add(new DomNodeLite(nodes.Current.Clone(), _nm));
            }
            return list;
        }

        public DomNodeLite selectSingleNode(string xpath) {
            if (_navigator == null) {
                return null;
            }
            DomNodeLite node = null;
            XPathNavigator xpn = _navigator.SelectSingleNode(xpath, _nm);
            if (xpn != null) {
                node = new DomNodeLite(xpn, _nm);
            }
            return node;
        }

        public XPathNavigator Navigator {
            get {
                return _navigator;
            }
        }

        public void save(string url) {
            if (_navigator != null) {
                // Writes the whole document from its root as UTF-8 with a byte order mark; an
                // empty document writes nothing.
                File.WriteAllText(url, _navigator.OuterXml, Encoding.UTF8);
            }
        }

        public string xml {
            get {
                return _navigator == null ? string.Empty : _navigator.OuterXml;
            }
        }

        /// <summary>
        /// The current ProjectContext does the transformation with this document as input, and its
        /// string is returned.
        /// </summary>
        public string systemTransform(string path) {
            return ProjectContext.Current.SystemTransform(this, path);
        }

        public string transform(string path) {
            return ProjectContext.Current.Transform(this, path);
        }
        
        public string readProperty(string xpath, string defaultValue) {
            XPathNavigator xpn = _navigator.SelectSingleNode(xpath, _nm);
            return xpn == null ? defaultValue : xpn.Value;
        }

        public void writeProperty(string xpath, string value) {
            Write(_navigator, _nm, xpath, value);
        }

        public static void Write(XPathNavigator navigator, XmlNamespaceManager nm, string xpath, string value) {
            var node = navigator;
            // Each match is one step: optional slash, optional prefix with colon in group 1,
            // optional @ in group 2, and a name of word characters and dots in group 3. For
            // example p:app/p:window/@width gives p:app, p:window, then @width.
            var step = Regex.Match(xpath, "\\/{0,1}(\\w+:){0,1}(@{0,1})([\\w\\.]+)");
            while (step.Success) {
                // An attribute step ends the walk: it is set or created on the current element and
                // any later steps are ignored.
                if (step.Groups[2].Value == "@") {
                    var attribute = node.SelectSingleNode("@" + step.Groups[3].Value, nm);
                    if (attribute == null) {
                        // The step's prefix is not used for attributes, neither in the lookup nor
                        // when creating.
                        node.CreateAttribute(string.Empty, step.Groups[3].Value, string.Empty, value);
                    }
                    else {
                        attribute.SetValue(value == null ? string.Empty : value);
                    }
                    return;
                }
                // The leading slash is dropped, so each element step is looked up as a child of
                // the current node, even for paths written as absolute.
                var name = step.Groups[1].Value + step.Groups[3].Value;
                var child = node.SelectSingleNode(name, nm);
                if (child == null) {
                    // The new element is created without a namespace, so a prefixed step may fail
                    // to find it again and leave node null.
                    node.AppendChild("<" + step.Groups[3].Value + "/>");
                    node = node.SelectSingleNode(name, nm);
                }
                else {
                    node = child;
                }
                step = step.NextMatch();
            }
            // node is null only when a just-appended element could not be reselected; then nothing
            // is written.
            if (node != null) {
                // Setting an element's value replaces its content with the text; null is written
                // as an empty string.
                node.SetValue(value == null ? string.Empty : value);
            }
        }

        public DomNodeLite firstChild {
            get {
                if (_navigator == null) {
                    return null;
                }
                var node = _navigator.SelectSingleNode("/*/*[1]", _nm);
                if (node == null) {
                    return null;
                }
                return new DomNodeLite(node, _nm);
            }
        }

        public void saveToProjectsRoot(string path) {
            ProjectContext.Current.SaveToProjectsRoot(path, this);
        }

        public void saveToPublishRoot(string path) {
            ProjectContext.Current.SaveToPublishRoot(path, this);
        }

        public bool IsEmpty() {
            // True until loadXML has parsed text; loading a missing file does not change it.
            return _document == null;
        }
    }
}
