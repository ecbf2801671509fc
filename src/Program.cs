using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelsaLia.UI;

namespace VelsaLia
{
    public static class Program
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// With /projectId: and /projectName: the project is generated from the command line;
        /// with no arguments the main window opens.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0)
                return CommandLine(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ProjectContext.Current = new ProjectContext();
            Monitor.Start();
            Application.Run(ProjectContext.Current.MainForm);
            return 0;
        }

        private static int CommandLine(string[] args)
        {
            Console.Error.WriteLine("Command-line generation is not available in this build.");
            return 1;
        }
    }
}
