using VelsaLia.Generator;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the team sync logs ask of the project context.
    /// </summary>
    public partial class ProjectContext
    {
        /// <summary>
        /// The folder of the open project's type, which holds its project folders.
        /// </summary>
        public string ProjectLocation
        {
            get { return ProjectBuilder.ProjectLocation; }
        }
    }
}
