using System.IO;
using VelsaLia.Generator;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the data controller tools ask of the project context.
    /// </summary>
    public partial class ProjectContext
    {
        /// <summary>
        /// The Library's system folder: it holds the style sheets that turn a data model into
        /// business objects.
        /// </summary>
        public static string SystemRoot
        {
            get { return Path.Combine(ProjectBuilder.LibraryRoot, "_System"); }
        }
    }
}
