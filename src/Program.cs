/*
 * Starts the program either as a window or as a command-line generator. With arguments,
 * CommandLine resets ProjectBuilder's static build switches, reads each "/name" or "/name:value"
 * argument into them, and requires a project id and a project name. It then starts the trace,
 * joins a session if one is given, and builds and executes a ProjectBuilder. Without arguments,
 * Main creates the shared ProjectContext, starts the trace and runs the context's main form until
 * it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VelsaLia.Generator;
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
            // The trace, such as a preview's generation, goes to the project's log.
            OnTimeTraceListener.Start();
            Application.Run(ProjectContext.Current.MainForm);
            return 0;
        }

        /// <summary>
        /// Generates a project: /projectId:(project type) /projectName:(project), the build-mode
        /// switches (README) and /session:(id)[:(ms)]. Returns 0 when the script ran, 1 on an error.
        /// </summary>
        private static int CommandLine(string[] args)
        {
            string projectId = null, projectName = null, session = null, mode = null;
            // The switches are static, so each is reset before parsing. Only the switches given in
            // this run take effect.
            ProjectBuilder.BuildMode = true;
            ProjectBuilder.BuildModeBrowse = ProjectBuilder.BuildModeRefresh = ProjectBuilder.BuildModeRefreshMetadata = false;
            ProjectBuilder.BuildModeCheckReports = ProjectBuilder.BuildModeCheckIIS = ProjectBuilder.DevelopmentMode = false;
            ProjectBuilder.BuildControllersFromModels = ProjectBuilder.BuildPagesFromModels = ProjectBuilder.BuildDataModelsOnly = false;
            ProjectBuilder.BuildModeTargetFramework = null;
            ProjectBuilder.BuildModeObjects = null;
            ProjectBuilder.BuildModeObjectMap = new Dictionary<string, string>();
            ProjectBuilder.BuildModeObjectsRegex = null;
            foreach (string arg in args)
            {
                // For example, "/objects:dbo.Orders=Order" gives the key "objects" and the value
                // "dbo.Orders=Order". "/browse" gives a null value, and "/mode:" gives an empty
                // one. Singleline lets a value span newlines.
                Match m = Regex.Match(arg, @"^/(\w+)(?::(.*))?$", RegexOptions.Singleline);
                string value = m.Groups[2].Success ? m.Groups[2].Value : null;
                // Keys are matched without regard to case. An argument that does not start with a
                // slash maps to the empty key, which falls to the default case.
                switch (m.Success ? m.Groups[1].Value.ToLowerInvariant() : string.Empty)
                {
                    case "projectid": projectId = value; break;
                    case "projectname": projectName = value; break;
                    case "session": session = value; break;
                    case "mode": mode = value; break;
                    case "browse": ProjectBuilder.BuildModeBrowse = true; break;
                    case "refresh": ProjectBuilder.BuildModeRefresh = true; break;
                    case "refreshmetadata": ProjectBuilder.BuildModeRefreshMetadata = true; break;
                    case "checkreports": ProjectBuilder.BuildModeCheckReports = true; break;
                    case "checkiis": ProjectBuilder.BuildModeCheckIIS = true; break;
                    case "targetframework": ProjectBuilder.BuildModeTargetFramework = value; break;
                    case "controllersfrommodels": ProjectBuilder.BuildControllersFromModels = true; break;
                    case "pagesfrommodels": ProjectBuilder.BuildPagesFromModels = true; break;
                    case "datamodelsonly": ProjectBuilder.BuildDataModelsOnly = true; break;
                    case "development": ProjectBuilder.DevelopmentMode = true; break;
                    // "/objectsmatch" with no value builds an empty pattern, which matches every
                    // name.
                    case "objectsmatch": ProjectBuilder.BuildModeObjectsRegex = new Regex(value ?? string.Empty, RegexOptions.IgnoreCase); break;
                    case "objects":
                        // "/objects" asks for every table; "/objects:dbo.Orders=Order,Customers"
                        // for these, the first one with the model name "Order".
                        List<string> objects = new List<string>();
                        // For example, "dbo.Orders=Order,Customers" yields the objects
                        // ["dbo.Orders", "Customers"] and the map {"dbo.Orders": "Order"}. For
                        // "a=b=c", anything after the second part is ignored.
                        foreach (string item in (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] pair = item.Split('=');
                            objects.Add(pair[0].Trim());
                            if (pair.Length > 1)
                                ProjectBuilder.BuildModeObjectMap[pair[0].Trim()] = pair[1].Trim();
                        }
                        // The array is empty rather than null when no value is given, so it
                        // differs from an absent switch.
                        ProjectBuilder.BuildModeObjects = objects.ToArray();
                        break;
                    default:
                        Console.Error.WriteLine("Unknown argument \"{0}\".", arg);
                        // Parsing stops at the first unknown argument, before the trace is
                        // started.
                        return 1;
                }
            }
            // This is checked only after every argument is read, so the order of the switches does
            // not matter.
            if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(projectName))
            {
                Console.Error.WriteLine("Usage: VelsaLia.exe /projectId:<project type> /projectName:<project> [switches]");
                return 1;
            }
            OnTimeTraceListener.Start();
            if (!string.IsNullOrEmpty(session))
                OnTimeTraceListener.Current.StartSession(session);
            int exitCode = 0;
            try
            {
                // The builder is disposed even when Execute throws.
                using (ProjectBuilder builder = new ProjectBuilder(projectId, projectName))
                {
                    // "/mode:" writes an empty string, while an absent /mode writes nothing.
                    if (mode != null)
                        builder.WriteVariable("$Mode", mode);
                    // A team's project gets its shared logs from the users' sync logs first.
                    if (ProjectBuilder.RequiresSync)
                        Designer.SyncClient.DoRefresh(null);
                    builder.Execute();
                }
            }
            catch (Exception ex)
            {
                // Errors go to the trace rather than the console, and the exit code becomes 1.
                Trace.WriteLine("Error: " + ex.Message);
                exitCode = 1;
            }
            // This runs after the catch, so it follows a successful build and a failed one alike.
            OnTimeTraceListener.Current.EndSession();
            return exitCode;
        }
    }
}
