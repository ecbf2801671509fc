using System.Collections.Generic;
using System.Xml.XPath;

namespace VelsaLia.Generator
{
    /// <summary>
    /// A foreign key of a data model file while the model is validated against the database
    /// metadata; a derived key hangs under the key it extends.
    /// </summary>
    public class DMForeignKey
    {
        public string Name { get; set; }
        public string BaseForeignKeyName { get; set; }
        public DMForeignKey BaseForeignKey { get; set; }
        public List<DMForeignKey> Children { get; } = new List<DMForeignKey>();
        public bool Deleted { get; set; }
        public XPathNavigator Navigator { get; set; }
        public string ParentSchema { get; set; }
        public string ParentTable { get; set; }
        public string SourceSchema { get; set; }
        public string SourceTable { get; set; }
    }
}
