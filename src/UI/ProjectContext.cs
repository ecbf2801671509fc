using System;

namespace VelsaLia.UI
{
    /// <summary>
    /// The desktop program's project context: the main window and the project open in it.
    /// </summary>
    public partial class ProjectContext
    {
        private static ProjectContext _current;
        private MainForm _mainForm;

        public ProjectContext()
        {
            _mainForm = new MainForm();
        }

        public static ProjectContext Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public MainForm MainForm
        {
            get { return _mainForm; }
        }
    }
}
