/*
 * Edits a designer XML document in place through the navigator it is given. Because of DeleteSelf,
 * AppendChild and the other edits, that navigator must be editable, such as one from an
 * XmlDocument. Execute walks the instructions and records the action in static state. Perform
 * resolves the target path with Find and then dispatches to delete, Rename, Configure, Generate,
 * References or Place. Place and Rename keep sibling keys unique, page paths consistent with the
 * hierarchy, controls tied to their containers and index attributes renumbered. The static
 * properties are shared by every instance and describe only the latest run, for callers to read
 * after Execute.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Designer {
    /// <summary>
    /// Node-set instructions over a designer document (Controllers.xml, Application.xml). The
    /// instruction is the element that ActionToString writes and the explorer's clipboard holds:
    /// <code>
    ///   &lt;nodeSet action="move|copy|after|before" target="PATH"&gt;&lt;node path="PATH"/&gt;&lt;/nodeSet&gt;
    ///   &lt;nodeSet action="rename|configure|generate" target="PATH"&gt;&lt;node text="..."/&gt;&lt;/nodeSet&gt;
    ///   &lt;nodeSet action="delete|clone" target="PATH"/&gt;
    ///   &lt;nodeSet action="references" target="ATTRIBUTE"&gt;&lt;node path="OLD" text="NEW"/&gt;&lt;/nodeSet&gt;
    /// </code>
    /// A PATH is "/kind/identifier/kind/identifier...": each kind is the local name of an element
    /// that is a child of the previous one or sits in its collection element (Collections), and the
    /// identifier is its key attribute (Keys, else "name"). For example
    /// "/dataController/Customers/field/City" or "/page/Home/container/c100".
    /// move and copy put the node into the target (next to it when both are of one kind), after
    /// and before next to it; a page moved into a page goes under it in the page hierarchy (its
    /// "path"), a control moved into a container goes to that container. configure sets the
    /// attributes written as "name=value;..." (an empty value removes one), generate replaces a
    /// controller with the XML given, clone copies the node beside itself, references renames every
    /// attribute of that name that holds the old value. Renaming a controller leaves the
    /// references step for the pages (FollowupNodeSet).
    /// </summary>
    public class NodeSet {
        /// <summary>
        /// The key attribute of each kind. A kind not listed, such as "field", "page" or
        /// "dataController", is keyed by "name" through KeyOf.
        /// </summary>
        private static Dictionary<string, string> Keys = new Dictionary<string, string>() {
            { "view", "id" }, { "category", "id" }, { "dataField", "fieldName" }, { "command", "id" },
            { "actionGroup", "id" }, { "action", "id" }, { "rule", "id" }, { "container", "id" },
            { "control", "controlId" }, { "dataView", "id" }
        };

        /// <summary>
        /// The element that holds each kind's nodes. CollectionOf uses it to find, or create, the
        /// parent for a placed node.
        /// </summary>
        private static Dictionary<string, string> Collections = new Dictionary<string, string>() {
            { "field", "fields" }, { "view", "views" }, { "category", "categories" }, { "dataField", "dataFields" },
            { "command", "commands" }, { "actionGroup", "actions" }, { "rule", "businessRules" }, { "page", "pages" },
            { "container", "containers" }, { "control", "controls" }, { "dataView", "dataViews" }, { "userControl", "userControls" }
        };

        private XPathNavigator _document;
        private XPathNodeIterator _instructions;

        public NodeSet(XPathNavigator navigator, XPathNodeIterator instructions) {
            _document = navigator.Clone();
            _document.MoveToRoot();
            _instructions = instructions;
        }

        /// <summary>
        /// Set only by a controller rename and cleared at the start of every Execute.
        /// </summary>
        public static string FollowupNodeSet { get; set; }
        public static string LastAction { get; private set; }
        public static string NewIdentifier { get; private set; }
        public static string LastAffectedIdentifier { get; private set; }
        /// <summary>
        /// Nothing here sets it; the setter is internal.
        /// </summary>
        public static string LastInsertedIdentifier { get; internal set; }

        /// <summary>
        /// Runs the instructions; true when any of them changed the document.
        /// </summary>
        public bool Execute() {
            FollowupNodeSet = null;
            bool changed = false;
            while (_instructions.MoveNext()) {
                XPathNavigator instruction = _instructions.Current;
                // Elements other than nodeSet are skipped without counting as changes.
                if (instruction.LocalName != "nodeSet") {
                    continue;
                }
                string action = instruction.GetAttribute("action", string.Empty);
                // Only the first node child is read.
                XPathNavigator argument = instruction.SelectSingleNode("*[local-name()='node']");
                // The references step follows another action and leaves that action's state.
                if (action != "references") {
                    LastAction = action;
                    NewIdentifier = null;
                }
                // The remaining instructions still run after one that fails; the result is true if
                // any of them changed the document.
                if (Perform(action, instruction.GetAttribute("target", string.Empty),
                    argument == null ? string.Empty : argument.GetAttribute("path", string.Empty),
                    argument == null ? string.Empty : argument.GetAttribute("text", string.Empty))) {
                    changed = true;
                }
            }
            return changed;
        }

        private bool Perform(string action, string targetPath, string path, string text) {
            if (action == "references") {
                // For references, the target is an attribute name rather than a path, so Find is
                // not used.
                return References(targetPath, path, text);
            }
            XPathNavigator target = Find(targetPath);
            if (target == null) {
                return false;
            }
            // For the placing actions this is replaced by the source's key below.
            LastAffectedIdentifier = target.GetAttribute(KeyOf(target.LocalName), string.Empty);
            switch (action) {
                case "delete":
                    target.DeleteSelf();
                    return true;
                case "rename":
                    return Rename(target, text);
                case "configure":
                    return Configure(target, text);
                case "generate":
                    return Generate(target, text);
                case "clone":
                    // The node is its own source and target, placed after itself as a copy. A view
                    // "grid1" among its siblings becomes "grid11", or the next free number.
                    return Place(target, target, "after", true);
                case "move":
                case "copy":
                case "after":
                case "before":
                    XPathNavigator source = Find(path);
                    if (source == null) {
                        return false;
                    }
                    LastAffectedIdentifier = source.GetAttribute(KeyOf(source.LocalName), string.Empty);
                    return Place(source, target, action, action == "copy");
            }
            // An unknown action changes nothing.
            return false;
        }

        private static string KeyOf(string kind) {
            string key;
            return Keys.TryGetValue(kind, out key) ? key : "name";
        }

        private XPathNavigator Find(string path) {
            // "/dataController/Customers/field/City" splits into four steps, read as pairs of kind
            // and identifier. An empty path or an odd number of steps gives null.
            string[] steps = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The search starts at the document element, so the first pair matches one of its
            // children or grandchildren, not the document element itself.
            XPathNavigator node = _document.SelectSingleNode("/*");
            if (steps.Length == 0 || steps.Length % 2 != 0) {
                return null;
            }
            for (int i = 0; i < steps.Length && node != null; i += 2) {
                XPathNodeIterator candidates = node.Select("*|*/*");
                node = null;
                while (candidates.MoveNext()) {
                    if (candidates.Current.LocalName == steps[i] && candidates.Current.GetAttribute(KeyOf(steps[i]), string.Empty) == steps[i + 1]) {
                        // Cloned because Current moves with the iterator.
                        node = candidates.Current.Clone();
                        break;
                    }
                }
            }
            return node;
        }

        private static XPathNavigator ParentOf(XPathNavigator node) {
            XPathNavigator parent = node.Clone();
            parent.MoveToParent();
            return parent;
        }

        private static XPathNavigator CollectionOf(XPathNavigator owner, string kind) {
            string name;
            if (!Collections.TryGetValue(kind, out name)) {
                // Kinds with no collection are placed directly in the owner.
                return owner.Clone();
            }
            string select = string.Format("*[local-name()='{0}']", name);
            if (owner.SelectSingleNode(select) == null) {
                // A missing collection element is created on demand, for example controls under a
                // page that had none.
                owner.AppendChild(string.Format("<{0}/>", name));
            }
            // Selected again because the append does not move the navigator to the new element.
            return owner.SelectSingleNode(select);
        }

        /// <summary>
        /// Only direct children are checked, with exact comparison of kind and key.
        /// </summary>
        private static bool Exists(XPathNavigator parent, string kind, string key, string id) {
            XPathNodeIterator children = parent.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext()) {
                if (children.Current.LocalName == kind && children.Current.GetAttribute(key, string.Empty) == id) {
                    return true;
                }
            }
            return false;
        }

        private static void SetAttribute(XPathNavigator node, string name, string value) {
            XPathNavigator attribute = node.Clone();
            if (attribute.MoveToAttribute(name, string.Empty)) {
                // An empty value removes an existing attribute; on a missing attribute it does
                // nothing.
                if (string.IsNullOrEmpty(value)) {
                    attribute.DeleteSelf();
                }
                else {
                    attribute.SetValue(value);
                }
            }
            else if (!string.IsNullOrEmpty(value)) {
                node.CreateAttribute(string.Empty, name, string.Empty, value);
            }
        }

        private static XPathNavigator Sibling(XPathNavigator node, bool next) {
            XPathNavigator sibling = node.Clone();
            // Skips text, whitespace and comment nodes, so the result is the element just inserted
            // next to the node.
            while (next ? sibling.MoveToNext() : sibling.MoveToPrevious()) {
                if (sibling.NodeType == XPathNodeType.Element) {
                    return sibling;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts the source (or its copy) into or beside the target. A copy gets a free key; a move
        /// to another parent that already has the key changes nothing.
        /// </summary>
        private bool Place(XPathNavigator source, XPathNavigator target, string action, bool copy) {
            string kind = source.LocalName;
            // Read before the source can be moved or deleted.
            string sourcePagePath = PagePath(source);
            // A node cannot be moved onto itself or into its own subtree; copies are allowed.
            if (!copy && (source.IsSamePosition(target) || source.IsDescendant(target))) {
                return false;
            }
            // A page moved or copied into a page goes under it in the page hierarchy.
            bool intoPage = kind == "page" && target.LocalName == "page" && (action == "move" || action == "copy");
            // Placing a node onto one of its own kind, such as a field onto a field, puts it
            // beside that node rather than inside it.
            bool beside = !intoPage && (action == "after" || action == "before" || target.LocalName == kind);
            // Normalized paths end in "|", so "A|" is a prefix of "A|B|" but not of "AB|". Moving
            // or copying "A" into "A | B" is therefore refused.
            if (intoPage && NormalizePagePath(PagePath(target), false).StartsWith(NormalizePagePath(sourcePagePath, false))) {
                return false;
            }
            XPathNavigator parent;
            if (beside || intoPage) {
                // Pages nest by their path attribute, not by elements, so a page placed into a
                // page stays among the target's siblings.
                parent = ParentOf(target);
            }
            else if (kind == "control" && target.LocalName == "container") {
                parent = CollectionOf(ParentOf(ParentOf(target)), kind);
            }
            else {
                parent = CollectionOf(target, kind);
            }
            string key = KeyOf(kind);
            string id = source.GetAttribute(key, string.Empty);
            string newId = id;
            if (copy) {
                // A copy of "City" with siblings "City" and "City1" tries "City1" and then takes
                // "City2".
                for (int n = 1; Exists(parent, kind, key, newId); n++) {
                    newId = id + n;
                }
            }
            else if (!parent.IsSamePosition(ParentOf(source)) && Exists(parent, kind, key, id)) {
                return false;
            }
            XPathNavigator placed;
            if (intoPage && !copy) {
                // A page moved into a page keeps its element in place; only its path changes
                // below.
                placed = source.Clone();
            }
            else {
                if (action == "before") {
                    // The source's node is inserted before the target, and the placed element is
                    // found as the target's previous element sibling.
                    target.InsertBefore(source);
                    placed = Sibling(target, false);
                }
                else if (beside || intoPage) {
                    target.InsertAfter(source);
                    placed = Sibling(target, true);
                }
                else {
                    parent.AppendChild(source);
                    placed = parent.SelectSingleNode("*[last()]");
                }
                if (!copy) {
                    // A move inserts a copy and then deletes the original.
                    source.DeleteSelf();
                }
            }
            if (newId != id) {
                SetAttribute(placed, key, newId);
            }
            // Set after every successful placement, including moves that keep their key.
            NewIdentifier = newId;
            if (kind == "control" && target.LocalName == "container") {
                SetAttribute(placed, "container", target.GetAttribute("id", string.Empty));
            }
            else if (kind == "control" && target.LocalName == "control") {
                // Beside another control it joins that control's container.
                SetAttribute(placed, "container", target.GetAttribute("container", string.Empty));
            }
            if (kind == "page") {
                string leaf = PathOfPageWithoutParent(sourcePagePath);
                if (copy && newId != id) {
                    // Copying a page whose path ends in "About" and whose name "About" becomes
                    // "About1" gives the leaf "About 1".
                    leaf = leaf + " " + newId.Substring(id.Length);
                }
                // Into a page, the target's whole path becomes the parent. Beside a page, the
                // target's parent is used, so "Contact" placed after "Home | About" becomes "Home
                // | Contact".
                string parentPath = intoPage ? PagePath(target) : PathOfPageParent(PagePath(target));
                // Pages below the old path move along only when the page was moved, not copied.
                SetPagePath(placed, string.IsNullOrEmpty(parentPath) ? leaf : parentPath + " | " + leaf, !copy);
            }
            // Runs only when the placed node has an index and was actually moved in the document.
            // Siblings of the same kind are numbered in document order: three views get 100, 200
            // and 300.
            if (!(intoPage && !copy) && !string.IsNullOrEmpty(placed.GetAttribute("index", string.Empty))) {
                // The kind's siblings are numbered again in their new order.
                XPathNodeIterator siblings = ParentOf(placed).SelectChildren(XPathNodeType.Element);
                int index = 0;
                while (siblings.MoveNext()) {
                    if (siblings.Current.LocalName == kind) {
                        index += 100;
                        SetAttribute(siblings.Current, "index", index.ToString());
                    }
                }
            }
            return true;
        }

        private static string PagePath(XPathNavigator page) {
            // The path attribute comes first, then title, then name; a page with none of these has
            // an empty path.
            foreach (string name in new string[] { "path", "title", "name" }) {
                string value = page.GetAttribute(name, string.Empty);
                if (!string.IsNullOrEmpty(value)) {
                    return value;
                }
            }
            return string.Empty;
        }

        private static string PathOfPageParent(string pagePath) {
            int separator = pagePath.LastIndexOf('|');
            // "A | B | C" gives "A | B", and a path with no "|" gives an empty parent, meaning the
            // top level.
            return separator == -1 ? string.Empty : pagePath.Substring(0, separator).Trim();
        }

        /// <summary>
        /// Gives the page a new path; with descendants, the pages under the old path move along.
        /// </summary>
        private void SetPagePath(XPathNavigator page, string newPath, bool descendants) {
            // Taken before the path is overwritten, with a trailing "|" so it matches only true
            // descendants.
            string oldPrefix = NormalizePagePath(PagePath(page), false);
            SetAttribute(page, "path", newPath);
            if (!descendants) {
                return;
            }
            // Only pages under the same parent element are searched, since the hierarchy lives in
            // the path attributes of sibling pages.
            XPathNodeIterator pages = ParentOf(page).SelectChildren(XPathNodeType.Element);
            while (pages.MoveNext()) {
                string path = NormalizePagePath(PagePath(pages.Current), false);
                if (path.StartsWith(oldPrefix) && path.Length > oldPrefix.Length) {
                    // With the old prefix "A|", the descendant "A|B|C|" keeps "B|C" and is written
                    // back as "Z | B | C" when the new path is "Z".
                    string rest = path.Substring(oldPrefix.Length).TrimEnd('|').Replace("|", " | ");
                    SetAttribute(pages.Current, "path", newPath + " | " + rest);
                }
            }
        }

        private bool Rename(XPathNavigator target, string text) {
            string kind = target.LocalName;
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            if (kind == "page") {
                string path = PagePath(target);
                string parentPath = PathOfPageParent(path);
                // A page rename keeps its parent path and replaces only the last part.
                string newPath = string.IsNullOrEmpty(parentPath) ? text : parentPath + " | " + text;
                if (newPath == path) {
                    return false;
                }
                SetPagePath(target, newPath, true);
                NewIdentifier = text;
                return true;
            }
            string key = KeyOf(kind);
            string old = target.GetAttribute(key, string.Empty);
            // Refused when the name is unchanged or another direct child of the same parent
            // already has it.
            if (old == text || Exists(ParentOf(target), kind, key, text)) {
                return false;
            }
            SetAttribute(target, key, text);
            NewIdentifier = text;
            if (kind == "dataController") {
                // Renames every "dataController" attribute holding the old name in this document.
                // The followup is a references instruction for "controller" attributes that the
                // caller can run.
                References("dataController", old, text);
                FollowupNodeSet = ActionToString("references", "controller", old, text);
            }
            else if (kind == "field") {
                // The field's element is inside fields, which is inside the controller. dataField
                // elements anywhere in that controller that point to the old name follow the
                // rename.
                XPathNavigator controller = ParentOf(ParentOf(target));
                XPathNodeIterator dataFields = controller.Select(".//*[local-name()='dataField']");
                while (dataFields.MoveNext()) {
                    if (dataFields.Current.GetAttribute("fieldName", string.Empty) == old) {
                        SetAttribute(dataFields.Current, "fieldName", text);
                    }
                }
            }
            return true;
        }

        private bool References(string attribute, string oldValue, string newValue) {
            bool changed = false;
            XPathNodeIterator elements = _document.Select("//*");
            // Matches are collected first, so no attribute is changed during the walk of the
            // iterator.
            List<XPathNavigator> found = new List<XPathNavigator>();
            while (elements.MoveNext()) {
                // An empty old value matches nothing; otherwise every element lacking the
                // attribute would match, because GetAttribute gives "" for a missing attribute.
                if (elements.Current.GetAttribute(attribute, string.Empty) == oldValue && !string.IsNullOrEmpty(oldValue)) {
                    found.Add(elements.Current.Clone());
                }
            }
            foreach (XPathNavigator element in found) {
                SetAttribute(element, attribute, newValue);
                changed = true;
            }
            return changed;
        }

        private bool Configure(XPathNavigator target, string text) {
            bool changed = false;
            // "visible=false; label = Name;" sets visible to "false" and label to "Name"; "x=;"
            // removes x. Only attributes whose value differs count as a change.
            for (Match m = Regex.Match(text, @"\s*(\w+)\s*=([^;]*);?"); m.Success; m = m.NextMatch()) {
                string name = m.Groups[1].Value;
                string value = m.Groups[2].Value.Trim();
                if (target.GetAttribute(name, string.Empty) != value) {
                    SetAttribute(target, name, value);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Replaces the target with the generated element, which keeps the target's key and native
        /// table.
        /// </summary>
        private bool Generate(XPathNavigator target, string text) {
            XmlDocument generated = new XmlDocument();
            // LoadXml throws on malformed text, and the exception leaves Execute.
            generated.LoadXml(text);
            XmlElement root = generated.DocumentElement;
            // The target's key, nativeSchema and nativeTableName override the generated element's
            // values. Empty ones are not copied.
            foreach (string name in new string[] { KeyOf(target.LocalName), "nativeSchema", "nativeTableName" }) {
                string value = target.GetAttribute(name, string.Empty);
                if (!string.IsNullOrEmpty(value)) {
                    root.SetAttribute(name, value);
                }
            }
            NewIdentifier = target.GetAttribute(KeyOf(target.LocalName), string.Empty);
            // The target is replaced by the generated element.
            target.ReplaceSelf(root.OuterXml);
            return true;
        }

        public static string ActionToString(string action, string targetPath, string path) {
            // Path actions put the third argument into path and all others into text:
            // ActionToString("rename", T, "Town") writes a node with text "Town".
            bool isPath = Regex.IsMatch(action, "^(move|copy|after|before)$");
            return ActionToString(action, targetPath, isPath ? path : null, isPath ? null : path);
        }

        private static string ActionToString(string action, string targetPath, string path, string text) {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            // Written as a bare element with no declaration, so the string can be embedded or
            // passed along as a fragment.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter writer = XmlWriter.Create(sb, settings)) {
                writer.WriteStartElement("nodeSet");
                writer.WriteAttributeString("action", action);
                writer.WriteAttributeString("target", targetPath);
                // The node element is left out when both are empty, giving the delete and clone
                // form.
                if (!string.IsNullOrEmpty(path) || !string.IsNullOrEmpty(text)) {
                    writer.WriteStartElement("node");
                    if (!string.IsNullOrEmpty(path)) {
                        writer.WriteAttributeString("path", path);
                    }
                    if (!string.IsNullOrEmpty(text)) {
                        writer.WriteAttributeString("text", text);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The path of the node above: a page path loses its last part ("/page/A | B" gives
        /// "/page/A"), any other path its last kind and identifier.
        /// </summary>
        public static string PathOfParent(string path) {
            if (string.IsNullOrEmpty(path)) {
                return path;
            }
            // "/dataController/Customers/field/City" has the last segment "City" and loses its
            // last pair, giving "/dataController/Customers".
            int slash = path.LastIndexOf('/');
            string last = path.Substring(slash + 1);
            if (last.Contains("|")) {
                return path.Substring(0, slash + 1) + PathOfPageParent(last);
            }
            // The regex removes the last two segments, so "/page/Home" becomes an empty string.
            return Regex.Replace(path, @"/[^/]*/[^/]*$", string.Empty);
        }

        /// <summary>
        /// The last part of a page path: "A | B | Page" gives "Page".
        /// </summary>
        public static string PathOfPageWithoutParent(string pagePath) {
            // With no "|", LastIndexOf gives -1, so the whole path is returned trimmed.
            return pagePath.Substring(pagePath.LastIndexOf('|') + 1).Trim();
        }

        /// <summary>
        /// A page path with its parts trimmed and joined by "|", ending in "|" unless it is the
        /// path of a leaf, so that the path of a page is a prefix of its descendants' paths only:
        /// "A | B" gives "A|B|".
        /// </summary>
        public static string NormalizePagePath(string pagePath, bool leaf) {
            List<string> parts = new List<string>();
            foreach (string part in pagePath.Split('|')) {
                // Empty parts are dropped: "A || B" gives "A|B|".
                if (part.Trim().Length > 0) {
                    parts.Add(part.Trim());
                }
            }
            return string.Join("|", parts) + (leaf ? string.Empty : "|");
        }

        /// <summary>
        /// An identifier as words: "CustomerID_List" gives "Customer ID List".
        /// </summary>
        public static string PrettyText(string identifier) {
            string text = Regex.Replace(identifier, "_+", " ");
            // Spaces go between a lower-case letter or digit and a capital, and before the last
            // capital of a run followed by a lower-case letter: "XMLParser" gives "XML Parser".
            text = Regex.Replace(text, @"(?<=[a-z\d])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ").Trim();
            // Only the first character is upper-cased; an empty result is returned as is.
            return text.Length == 0 ? text : char.ToUpper(text[0]) + text.Substring(1);
        }
    }
}
