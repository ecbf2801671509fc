/*
 * Tests DomDocumentLite. The first test loads an XML file written under the library root, then
 * queries it through prefixed XPath and reads values with a fallback. It then writes properties,
 * which creates the missing nodes, transforms the document with XSLT taken from the system folder
 * or from a file path, and saves it under the Projects and Publish folders. The other two tests
 * cover an empty document, and a root without a prefix that is addressed through a prefix made of
 * its first letter.
 */
using System.IO;
using VelsaLia.UI;
using Xunit;

namespace VelsaLia.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// RunClassConstructor runs Ui's static constructor at most once, so the folder it chooses
        /// is in place before any test of this class reads ProjectBuilder's paths.
        /// </summary>
        static DocumentTests()
        {
            // Ui chooses the documents folder.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Ui).TypeHandle);
        }

        /// <summary>
        /// Every caller shares ProjectContext.Current. It is built on the Ui thread only when it is
        /// still null, and later calls reuse it.
        /// </summary>
        internal static ProjectContext Context()
        {
            if (ProjectContext.Current == null)
                Ui.Run(() => ProjectContext.Current = new ProjectContext());
            return ProjectContext.Current;
        }

        internal static string ProductFolder
        {
            get { return Generator.ProjectBuilder.Root; }
        }

        /// <summary>
        /// Writes text to a path relative to ProjectBuilder.LibraryRoot, creating any missing
        /// folders and overwriting an existing file, and returns the full path so it can be passed
        /// to load or transform.
        /// </summary>
        private static string LibraryFile(string path, string text)
        {
            string file = Path.Combine(Generator.ProjectBuilder.LibraryRoot, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void PageDocumentIsQueriedChangedTransformedAndSaved()
        {
            // The elements are in the urn:velsalia:project namespace and have no prefix, and the
            // queries below reach them through the p: prefix.
            string file = LibraryFile("Test/settings.xml",
                "<project xmlns='urn:velsalia:project'><item name='a'/><item name='b'>B</item></project>");
            // For each p:item the stylesheet emits its name followed by ';', then the project's
            // settings/@x. After the writes below, that gives "a;b;2".
            string xslt = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:p='urn:velsalia:project'>" +
                "<xsl:output method='text'/><xsl:template match='/'><xsl:for-each select='//p:item'><xsl:value-of select='@name'/>;</xsl:for-each>" +
                "<xsl:value-of select='p:project/p:settings/@x'/></xsl:template></xsl:stylesheet>";
            // The stylesheet is placed under _System so that systemTransform can find it by file
            // name alone, while transform on the next lines gets a copy by its full path.
            LibraryFile("_System/Items.xslt", xslt);
            DomDocumentLite document = Context().CreateDocument();
            document.load(file);

            DomDocumentLiteList items = document.selectNodes("p:project/p:item");
            Assert.Equal(2, items.length);
            Assert.Equal("b", items.get(1).getAttribute("name"));
            // readProperty returns the text of the matched node, or the given default when nothing
            // matches, as the next assertion shows with "none".
            Assert.Equal("B", document.readProperty("p:project/p:item[@name='b']", "none"));
            Assert.Equal("none", document.readProperty("p:project/p:other", "none"));

            // A path relative to the project node creates the p:settings element and its x
            // attribute. Writing again from the document root changes the same attribute, and
            // exactly one p:settings element remains.
            document.selectSingleNode("p:project").writeProperty("p:settings/@x", "1");
            Assert.Equal("1", document.readProperty("p:project/p:settings/@x", null));
            document.writeProperty("p:project/p:settings/@x", "2");
            Assert.Equal(1, document.selectNodes("p:project/p:settings").length);

            Assert.Equal("a;b;2", document.systemTransform("Items.xslt"));
            Assert.Equal("a;b;2", document.transform(LibraryFile("Test/Items.xslt", xslt)));

            // The relative path is resolved under the Projects folder of ProductFolder, and the
            // saved text equals document.xml.
            document.saveToProjectsRoot("a/b.xml");
            string saved = File.ReadAllText(Path.Combine(ProductFolder, "Projects", "a", "b.xml"));
            Assert.Equal(document.xml, saved);
            Assert.Contains("x=\"2\"", saved);
            // A backslash separator still yields the nested c/d.xml under Publish.
            document.saveToPublishRoot("c\\d.xml");
            Assert.True(File.Exists(Path.Combine(ProductFolder, "Publish", "c", "d.xml")));
        }

        [Fact]
        public void EmptyDocumentAnswersNothing()
        {
            // A document that has never been loaded answers with an empty xml string and null for
            // queries and firstChild.
            DomDocumentLite document = new DomDocumentLite();
            Assert.True(document.IsEmpty());
            Assert.Equal(string.Empty, document.xml);
            Assert.Null(document.selectNodes("*"));
            Assert.Null(document.firstChild);
            // Loading a file that does not exist throws nothing here and leaves the document
            // empty.
            document.load(Path.Combine(ProductFolder, "missing.xml"));
            Assert.True(document.IsEmpty());
        }

        [Fact]
        public void RootWithoutPrefixIsQueriedByItsFirstLetter()
        {
            DomDocumentLite document = new DomDocumentLite();
            // The root <data> has no namespace. readProperty still reaches it through d:, the
            // first letter of its name.
            document.loadXML("<data><row id='1'/><row id='2'/></data>");
            // firstChild is the first row element: its id, changed to 9, is what d:row[1]/@id
            // reads next.
            DomNodeLite row = document.firstChild;
            row.setAttribute("id", "9");
            row.setAttribute("name", "n");
            Assert.Equal("9", document.readProperty("d:data/d:row[1]/@id", null));
            Assert.Equal("n", row.getAttribute("name"));
            // The appended cell is addressed without the d: prefix, both through selectSingleNode
            // and in the readProperty path.
            row.appendChild("<cell/>");
            row.selectSingleNode("cell").text = "x";
            Assert.Equal("x", document.readProperty("d:data/d:row/cell", null));
        }
    }
}
