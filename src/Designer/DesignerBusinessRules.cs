/*
 * Supports a designer: it turns controller names into readable labels, sends custom row-ordering
 * commands to DesignerController, runs integrity checks after every SQL action, and builds a
 * preview project. A preview request finds the controller name and rewrites a copy of the current
 * project file: namespace, page header, membership, web server port and start query. It saves that
 * copy with Controllers.xml and an Application.xml template into a TestBench preview folder. A
 * worker thread then runs the generator process and starts IIS Express. The in-progress flag on
 * the project context lets only one generation run at a time.
 */
using VelsaLia.Data;
using VelsaLia.Generator;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Designer {
    public class DesignerBusinessRules : BusinessRules {
        /// <summary>
        /// Static, so every instance shares one port; zero means no port has been chosen yet.
        /// </summary>
        private static int _port;
        public static int Port {
            get {
                if (_port == 0) {
                    Random r = new Random();
                    // Next(64000) yields 0 to 63999, and the loop redraws until the value is above
                    // 80 and is neither 447 nor 8888.
                    _port = r.Next(64000);
                    while (_port == 8888 || (_port <= 80 || _port == 447 || _port > 64000)) {
                        _port = r.Next(64000);
                    }
                }
                return _port;
            }
        }

        /// <summary>
        /// If formatExpression is given, each of its matches is first replaced by its "Text" group,
        /// and an invalid expression is ignored. The text is then split into words and rejoined
        /// with spaces, dropping a word that repeats the one before it.
        /// </summary>
        public string FormatAsLabel(string text, string formatExpression) {
            string result = null;
            string lastWord = null;
            if (!string.IsNullOrEmpty(formatExpression)) {
                try {
                    text = Regex.Replace(text, formatExpression, DoReplaceFormatExpression, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                catch (Exception){
                }
            }
            // In mixed-case text each word keeps its casing. If the text is all one case, each
            // word is capitalised: "CUSTOMER_NAME" gives "Customer Name".
            bool mixedCase = Regex.IsMatch(text, "[a-z]") && Regex.IsMatch(text,"[A-Z]", RegexOptions.Compiled);
            // Leading underscores are skipped. A word is one of three things: a run of capitals or
            // digits not followed by a lowercase letter, a lowercase run, or a capital followed by
            // lowercase. "OrderDetailID" matches "Order", "Detail" and "ID".
            for (Match match = Regex.Match(text, @"_*((([A-Z\d]+)(?![a-z]))|[a-z\d]+|([A-Z][a-z\d]+))", RegexOptions.Compiled); match.Success; match = match.NextMatch()) {
                string word = match.Groups[1].Value;
                if (!mixedCase && Regex.IsMatch(word, "^([A-Z\\d]+|[a-z\\d]+)$$", RegexOptions.Compiled)) {
                    word = char.ToUpper(word[0]) + word.Substring(1).ToLower();
                }
                if (word != lastWord) {
                    result += (result != null ? " " : "") + word;
                }
                lastWord = word;
            }
            // No word matched, for example text of only underscores or punctuation, so the text
            // comes back as it was after the replacement.
            if (result == null) return text;
            // A trailing "Id" word becomes "#" in any case, so "Order Detail ID" returns "Order
            // Detail#".
            if (result.EndsWith(" Id", StringComparison.OrdinalIgnoreCase)) {
                return result.Substring(0, result.Length - 3) + "#";
            }
            return result;
        }

        /// <summary>
        /// A match callback for FormatAsLabel. If the expression has no group named Text, the value
        /// is empty and the match is removed.
        /// </summary>
        public string DoReplaceFormatExpression(Match m) {
            return m.Groups["Text"].Value;
        }

        protected override void ExecuteAction(ActionArgs args, ActionResult result) {
            base.ExecuteAction(args, result);
            if (args.CommandName == "Custom") {
                // The argument is a command name, optionally followed by a comma and more text.
                // Only the name picks the case, so "MoveUp,5" runs MoveUp, and unknown names do
                // nothing.
                Match m = Regex.Match(args.CommandArgument, @"^(\w+),?(.+)?$", RegexOptions.Compiled);
                DesignerController controller = new DesignerController();
                switch (m.Groups[1].Value) {
                    case "MoveUp":
                        controller.ExecuteCustomCommand(args, null, XPathOperationYield.MoveUp);
                        break;
                    case "MoveDown":
                        controller.ExecuteCustomCommand(args, null, XPathOperationYield.MoveDown);
                        break;
                    case "MakeFirst":
                        controller.ExecuteCustomCommand(args, null, XPathOperationYield.MakeFirst);
                        break;
                    case "MakeLast":
                        controller.ExecuteCustomCommand(args, null, XPathOperationYield.MakeLast);
                        break;
                    case "Preview":
                        Result.ClientScript = "true";
                        GeneratePreviewProject(args, result);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Integrity checks run after the base handling of every SQL action, with the same
        /// arguments.
        /// </summary>
        protected override void AfterSqlAction(ActionArgs args, ActionResult result) {
            base.AfterSqlAction(args, result);
            DesignerController controller = new DesignerController();
            controller.ExecuteIntegrityChecks(args);
        }

        private void GeneratePreviewProject(ActionArgs args, ActionResult result) {
            XmlBuilder.Persist(false);
            XmlNamespaceManager nsm = null;
            string controllerName = null;
            string viewId = null;
            // The controller name is searched for in order: a Controller field, then a Name field,
            // then a Controller or ControllerName entry in the external filter. The first
            // non-empty value wins; ViewId is read only from the values.
            foreach (FieldValue v in args.Values) {
                if (v.Name.Equals("Controller")) {
                    controllerName = Convert.ToString(v.Value);
                }
                else if (v.Name.Equals("ViewId")) {
                    viewId = Convert.ToString(v.Value);
                }
            }
            if (string.IsNullOrEmpty(controllerName)) {
                foreach (FieldValue v in args.Values) {
                    if (v.Name.Equals("Name")) {
                        controllerName = Convert.ToString(v.Value);
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(controllerName) && args.ExternalFilter != null) {
                foreach (FieldValue v in args.ExternalFilter) {
                    if (v.Name.Equals("Controller") 
                        ||v.Name.Equals("ControllerName")) {
                        controllerName = Convert.ToString(v.Value);
                        break;
                    }
                }
            }
            // Without a controller name nothing is written and a time-stamped message is shown.
            if (string.IsNullOrEmpty(controllerName)) {
                result.ShowMessage($"{DateTime.Now.ToLongTimeString()} Data controller name is unavailable.");
                return;
            }
            string folderPath = Path.Combine(ProjectBuilder.ProjectsRoot, @"TestBench\Preview");
            if (!System.IO.Directory.Exists(folderPath)) System.IO.Directory.CreateDirectory(folderPath);
            XmlDocument doc = new XmlDocument();
            // The current project file is loaded and changed in memory. Only the preview folder
            // receives the changed copy; the original file is not rewritten.
            doc.Load(Path.Combine(ProjectBuilder.ProjectPath, "DataAquarium.Project.xml"));
            nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("p", "urn:schemas-velsalia-com:data-aquarium-project");
            XPathNavigator nav = doc.CreateNavigator();
            nav.SelectSingleNode("//p:namespace", nsm).SetValue("TestBench");
            // The customLabels text from the bll section is used as the format expression; if the
            // node is missing, the string is empty and no replacement happens.
            string label = FormatAsLabel(controllerName, (string)nav.Evaluate("string(//p:bll//p:customLabels)", nsm));
            nav.SelectSingleNode("//p:features/@pageHeader", nsm).SetValue("Test Bench: " + label);
            XPathNavigator copyright = nav.SelectSingleNode("//p:features/@copyright", nsm);
            if (string.IsNullOrEmpty(copyright.Value)) {
                copyright.SetValue("Sample Vendor. All rights reserved.");
            }
            nav.SelectSingleNode("//p:membership/@enabled", nsm).SetValue("false");
            nav.SelectSingleNode("//p:webServer/@run", nsm).SetValue("true");
            // The preview uses the project's port plus one, or Port plus one if none is set. A
            // port of 5000 gives 5001, so the preview server gets a port different from the
            // configured one.
            string portString = nav.SelectSingleNode("//p:webServer/@port", nsm).Value;
            if (string.IsNullOrEmpty(portString)) portString = Port.ToString();
            portString = (Convert.ToInt32(portString) + 1).ToString();
            nav.SelectSingleNode("//p:webServer/@port", nsm).SetValue(portString);
            string query = string.Empty;
            // A start query is added only for a view id that does not contain "form" in any case.
            // For controller Orders and view grid1 the query is
            // "?_controller=Orders&_view=grid1&_commandName=Select&_commandArgument=grid1".
            if (!string.IsNullOrEmpty(viewId) && viewId.IndexOf("form", StringComparison.OrdinalIgnoreCase) == -1) {
                query = string.Format("?_controller={0}&_view={1}&_commandName=Select&_commandArgument={1}", controllerName, viewId);
                nav.SelectSingleNode("//p:webServer", nsm).CreateAttribute(string.Empty, "query", string.Empty, query);
            }
            File.WriteAllText(Path.Combine(folderPath, "DataAquarium.Project.xml"), nav.OuterXml);
            // The IIS Express settings are captured now, from the edited copy, and are used only
            // after the worker thread has generated the project.
            IISExpressStartInfo info = IISExpressStartInfo.Create(folderPath,
                portString, 
                nav.SelectSingleNode("/p:project/@targetFramework", nsm).Value,
                nav.SelectSingleNode("//p:membership/@windowsAuthentication", nsm).Value,
                query
            );
            XmlBuilder builder = XmlBuilder.ConnectToControllers();
            File.WriteAllText(Path.Combine(folderPath, "Controllers.xml"), builder.Navigator.OuterXml);
            doc = new XmlDocument();
            // The Application.xml template comes from the library root. Its Home page gets the
            // label as title, description and path, and its first data view is bound to the
            // controller.
            doc.Load(Path.Combine(ProjectBuilder.LibraryRoot, @"TestBench\Application.xml"));
            XPathNavigator application = doc.CreateNavigator();
            nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            XPathNavigator page = application.SelectSingleNode(@"//a:page[@name='Home']", nsm);
            page.SelectSingleNode("@title").SetValue(label);
            page.SelectSingleNode("@description").SetValue($"Preview {label}");
            page.SelectSingleNode("@path").SetValue(label);
            XPathNavigator dataView = page.SelectSingleNode("a:dataViews/a:dataView", nsm);
            dataView.SelectSingleNode("@controller").SetValue(controllerName);
            dataView.SelectSingleNode("@text").SetValue(label);
            File.WriteAllText(Path.Combine(folderPath, "Application.xml"), application.OuterXml);
            // Only one generation may run at a time. The flag is set here, before the worker
            // thread starts, so a second request that arrives meanwhile is refused.
            if (!UI.ProjectContext.Current.PreviewGenerationIsInProgress) {
                UI.ProjectContext.Current.PreviewGenerationIsInProgress = true;
                UI.ProjectContext.Current.ShowLogBox();
                // The start info reaches GeneratedPreviewProject as its object parameter.
                System.Threading.Thread thread = new Thread(GeneratedPreviewProject);
                thread.Start(info);
            }
            else {
                Result.ShowMessage(string.Format("{0} {1}", DateTime.Now.ToLongTimeString(), "Please wait. The previous request to generate a data controller preview is still in progress."));
            }
        }

        /// <summary>
        /// Runs on the worker thread. It clears the log, runs the generator in preview mode against
        /// the TestBench Preview project, then starts IIS Express. The finally block resets the
        /// in-progress flag even when a step throws, so later requests are accepted.
        /// </summary>
        public void GeneratedPreviewProject(object parameters) {
            UI.ProjectContext.Current.PreviewGenerationIsInProgress = true;
            try {
                UI.ProjectContext.Current.CreateRequest("ClearLog");
                UI.ProjectContext.Current.SendRequest();
                Process process = new Process();
                process.StartInfo.FileName = "VelsaLia.exe";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.Arguments = $"/projectId:TestBench /projectName:Preview /mode:Preview";
                process.StartInfo.RedirectStandardOutput = true;
                // Standard output is redirected and passed line by line to the trace listeners.
                process.OutputDataReceived += process_OutputDataReceived;
                if (process.Start()) {
                    process.BeginOutputReadLine();
                    // Waits at most 600000 ms, which is ten minutes. IIS Express is started after
                    // that even if the generator is still running or did not start.
                    process.WaitForExit(600000);
                }
                process.Close();
                if (parameters is IISExpressStartInfo) {
                    IISExpress.Start((IISExpressStartInfo)parameters, true);
                }
            }
            finally {
                UI.ProjectContext.Current.PreviewGenerationIsInProgress = false;
            }
        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e) {
            System.Diagnostics.Trace.WriteLine(e.Data);
        }

        /// <summary>
        /// Names of the DataFields columns that BuildDataFieldRow copies from an existing row of
        /// the same field name and view.
        /// </summary>
        public string[] FieldsToCopyWhenFieldNameChanged = new string[] { 
            "Columns", "Rows", "Hidden", "Alias", "DataFormatString", "HeaderText", "FooterText", 
            "Aggregate", "Chart", "FormatOnClient", "AutoCompletePrefixLength", "HyperlinkFormatString", 
            "CodeFilter", 
            "CodeFilterOperator", "TextMode", "Search", "Pivot", "Visibility"
        };


        /// <summary>
        /// Reads the first DataFields grid1 row matching the new field name and the view, with page
        /// size 1. If a row exists and the name changed, each listed column's value is copied into
        /// the current row through UpdateFieldValue. It returns early when the new name is null or
        /// the view id is empty.
        /// </summary>
        [ControllerAction("DataFields_NOT_IN_USE_ANYMORE", "Calculate", "Hidden")]
        public void BuildDataFieldRow(string controller, string viewId, FieldValue fieldName) {
            if (fieldName.NewValue == null || string.IsNullOrEmpty(viewId)) return;
            DesignerController dc = new DesignerController();
            PageRequest r = new PageRequest();
            r.Controller = controller;
            r.View = "grid1";
            List<string> list = new List<string>();
            list.Add("FieldName:=" + fieldName.NewValue);
            list.Add("ViewId:=" + (string.IsNullOrEmpty(viewId) ? "null" : viewId));
            r.Filter = list.ToArray();
            r.RequiresMetaData = true;
            r.RequiresRowCount = true;
            r.PageSize = 1;
            ViewPage page = ((IDataController)dc).GetPage("DataFields", "grid1", r);
            if (page.Rows.Count > 0) {
                for (int i = 0; i < page.Fields.Count; i++) {
                    DataField field = page.Fields[i];
                    if (FieldsToCopyWhenFieldNameChanged.Contains(field.Name)) {
                        object value = page.Rows[0][i];
                        if (fieldName.NewValue != fieldName.OldValue)
                            UpdateFieldValue(field.Name, value);
                    }
                }
            }
        }
    }
}
