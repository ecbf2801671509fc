using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.UI;

namespace VelsaLia.Generator
{
	/// <summary>
	/// Runs a project type's script (Library\&lt;project type&gt;\VelsaLia.Project.xml) against a
	/// project's folder: paths, script variables, the stack of documents and the step dispatch.
	/// </summary>
	public partial class ProjectBuilder : IDisposable
	{
		/// <summary>
		/// Namespace of the script's steps, bound to the "ontime" prefix.
		/// </summary>
		public const string ScriptNamespace = "urn:schemas-velsalia-com:project-script";

		private static ProjectBuilder _current;
		private static string _projectId;
		private static string _projectName;
		private static object _syncRoot = new object();

		/// <summary>
		/// Legacy files ("folder\mask") that a "clean" step deletes.
		/// </summary>
		private static string[] CleanPatterns = { "*.bak", "*.tmp" };
		/// <summary>
		/// Minified files ("folder\mask") whose uncompressed copies a "clean" step deletes unless
		/// it runs in debug mode.
		/// </summary>
		private static string[] UncompressedCleanPatterns = { Path.Combine("js", "*.min.js"), Path.Combine("css", "*.min.css") };
		/// <summary>
		/// Folders (lower-case names) that translation does not enter.
		/// </summary>
		private static string[] NoTranslationFolders = { ".svn", "_svn", "bin", "obj" };

		private bool _canceled;
		private bool? _dataModelRequired;
		private bool? _mangleResources;
		private bool _processResourcesTranslation;
		private string _projectNamespace;
		private string _sourceControl;
		private SortedDictionary<string, object> _transforms = new SortedDictionary<string, object>();
		private SortedDictionary<string, string> _translationExceptions = new SortedDictionary<string, string>();
		private SortedDictionary<string, string> _variables = new SortedDictionary<string, string>();
		private Stack<XPathNavigator> _navigatorStack = new Stack<XPathNavigator>();
		private XmlNamespaceManager _namespaceManager;

		public ProjectBuilder(string projectId, string projectName)
		{
			_projectId = projectId;
			_projectName = projectName;
			_current = this;
			BuildModePrerequisitesChecked = false;
			BuildModeRefreshPerformed = false;
			WriteVariable("$ProjectPath", ProjectPath);
			WriteVariable("$LibraryRoot", LibraryRoot);
		}

		#region Paths

		public static ProjectBuilder Current
		{
			get { return _current; }
		}

		public static string LibraryRoot
		{
			get { return LibraryManager.Current.LibraryRoot.Replace('\\', Path.DirectorySeparatorChar); }
		}

		/// <summary>
		/// The product folder: it holds Library, Projects and Sessions.
		/// </summary>
		public static string Root
		{
			get { return Path.GetDirectoryName(LibraryRoot); }
		}

		public static string ProjectsRoot
		{
			get { return Path.Combine(Root, "Projects"); }
		}

		public static string ProjectLocation
		{
			get { return Path.Combine(ProjectsRoot, _projectId); }
		}

		public static string ProjectPath
		{
			get { return Path.Combine(ProjectLocation, _projectName); }
		}

		/// <summary>
		/// The project type's folder in the Library: its script and the files it translates.
		/// </summary>
		public static string LibraryPath
		{
			get { return Path.Combine(LibraryRoot, _projectId); }
		}

		public static string ProjectId
		{
			get { return _projectId; }
		}

		/// <summary>
		/// The designer's own project: its data controllers are in Library\Designers\&lt;id&gt;\Controllers.
		/// </summary>
		public static string DesignerProjectId
		{
			get { return "Web Site Factory"; }
		}

		public string ProjectFileName()
		{
			return Path.Combine(ProjectPath, "DataAquarium.Project.xml");
		}

		#endregion

		#region Build mode

		/// <summary>
		/// The project is generated from the command line; the switches below come with it.
		/// </summary>
		public static bool BuildMode { get; set; }
		public static bool BuildModeBrowse { get; set; }
		public static bool BuildModeRefresh { get; set; }
		public static bool BuildModeRefreshMetadata { get; set; }
		public static bool BuildModeCheckReports { get; set; }
		public static bool BuildModeCheckIIS { get; set; }
		public static string BuildModeTargetFramework { get; set; }
		public static string[] BuildModeObjects { get; set; }
		public static Dictionary<string, string> BuildModeObjectMap { get; set; } = new Dictionary<string, string>();
		public static Regex BuildModeObjectsRegex { get; set; }
		public static bool BuildControllersFromModels { get; set; }
		public static bool BuildPagesFromModels { get; set; }
		public static bool BuildDataModelsOnly { get; set; }
		public static bool BuildModePrerequisitesChecked { get; set; }
		public static bool BuildModeRefreshPerformed { get; set; }
		public static bool DevelopmentMode { get; set; }

		/// <summary>
		/// A project kept under source control is shared by a team and keeps sync logs.
		/// </summary>
		public static bool RequiresSync
		{
			get { return _current != null && !string.IsNullOrEmpty(_current.SourceControl); }
		}

		/// <summary>
		/// The project type's script sets $Hosted to "true" when its pages live in a host application.
		/// </summary>
		public static bool IsHosted
		{
			get { return _current != null && _current.TryReadVariable("$Hosted", "false") == "true"; }
		}

		#endregion

		#region Licence

		// The hashes of the edition tickets are the maker's; none ships with this program, so no
		// edition folder of the Library passes and the program runs as the free trial.
		public static string Ticket { get { return string.Empty; } }
		public static string Ticket2 { get { return string.Empty; } }
		public static string Ticket3 { get { return string.Empty; } }
		public static string Ticket4 { get { return string.Empty; } }

		public static string GetTicket(string projectFileText)
		{
			Match match = Regex.Match(projectFileText ?? string.Empty, @"\bticket\s*=\s*""([^""]*)""");
			return match.Success ? match.Groups[1].Value : string.Empty;
		}

		public static string ComputeHash(string text)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))).Replace("-", string.Empty);
			}
		}

		public static bool IsFreeTrial
		{
			get { return !CodeGenerator.IsStandardEdition; }
		}

		public bool IsUnlimited
		{
			get { return CodeGenerator.IsUnlimitedEdition; }
		}

		#endregion

		#region Project data

		/// <summary>
		/// The database metadata of the project (DataAquarium.Metadata.xml), or an empty string.
		/// </summary>
		public string DatabaseModel
		{
			get
			{
				string path = Path.Combine(ProjectPath, "DataAquarium.Metadata.xml");
				return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
			}
		}

		public int DataModelCount { get; set; }

		public static string NormalizeCrLf(string text)
		{
			return Regex.Replace(text, @"\r\n|\n|\r", "\r\n");
		}

		#endregion

		#region Variables

		public string ReadVariable(string name)
		{
			return TryReadVariable(name, string.Empty);
		}

		public string TryReadVariable(string name, string defaultValue)
		{
			string value;
			return _variables.TryGetValue(name, out value) ? value : defaultValue;
		}

		public void WriteVariable(string name, string value)
		{
			_variables[name] = value;
		}

		/// <summary>
		/// Replaces each defined $variable in an XPath expression with its value as a string literal.
		/// </summary>
		public string ReplaceVariables(string text)
		{
			return Regex.Replace(text, @"\$\w+", delegate (Match m)
			{
				string value;
				return _variables.TryGetValue(m.Value, out value) ? XPathLiteral(value ?? string.Empty) : m.Value;
			});
		}

		private static string XPathLiteral(string value)
		{
			if (!value.Contains("'"))
			{
				return "'" + value + "'";
			}
			if (!value.Contains("\""))
			{
				return "\"" + value + "\"";
			}
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		/// <summary>
		/// Replaces each {expression} in an attribute value with the expression's string value,
		/// evaluated against the current document.
		/// </summary>
		public string ReplaceXPathExpressions(string text)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOf('{') == -1)
			{
				return text;
			}
			return Regex.Replace(text, @"\{([^{}]+)\}", delegate (Match m)
			{
				object result = CurrentNavigator.Evaluate(ReplaceVariables(m.Groups[1].Value), NamespaceManager);
				XPathNodeIterator iterator = result as XPathNodeIterator;
				if (iterator != null)
				{
					return iterator.MoveNext() ? iterator.Current.Value : string.Empty;
				}
				if (result is bool)
				{
					return (bool)result ? "true" : "false";
				}
				if (result is double)
				{
					return XmlConvert.ToString((double)result);
				}
				return Convert.ToString(result);
			});
		}

		#endregion

		#region Script

		private Stack<XPathNavigator> NavigatorStack
		{
			get { return _navigatorStack; }
		}

		private XPathNavigator CurrentNavigator
		{
			get { return _navigatorStack.Peek(); }
		}

		private XmlNamespaceManager NamespaceManager
		{
			get
			{
				if (_namespaceManager == null)
				{
					_namespaceManager = new XmlNamespaceManager(new NameTable());
					_namespaceManager.AddNamespace("ontime", ScriptNamespace);
					_namespaceManager.AddNamespace("p", "urn:schemas-velsalia-com:data-aquarium-project");
					_namespaceManager.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
					_namespaceManager.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
					_namespaceManager.AddNamespace("dm", "urn:schemas-velsalia-com:data-model");
				}
				return _namespaceManager;
			}
		}

		/// <summary>
		/// Runs the steps of the project type's script against the project.
		/// </summary>
		public void Execute()
		{
			string scriptFileName = Path.Combine(LibraryPath, "VelsaLia.Project.xml");
			if (!File.Exists(scriptFileName))
			{
				throw new Exception(string.Format("Project type \"{0}\" is not found in the Library.", _projectId));
			}
			if (!Directory.Exists(ProjectPath))
			{
				throw new Exception(string.Format("Project \"{0}\" is not found.", ProjectPath));
			}
			XPathNavigator script = new XPathDocument(scriptFileName).CreateNavigator();
			NavigatorStack.Push(script);
			XPathNavigator project = script.SelectSingleNode("ontime:project", NamespaceManager);
			if (project == null)
			{
				throw new Exception(string.Format("\"{0}\" is not a project script.", scriptFileName));
			}
			Trace.WriteLine(string.Format("Generating project \"{0}\" ({1}).", _projectName, _projectId));
			ExecuteAllSteps(project);
			NavigatorStack.Pop();
		}

		private void ExecuteStep(XPathNavigator step)
		{
			lock (_syncRoot)
			{
				if (_canceled)
				{
					return;
				}
			}
			bool silent = step.GetAttribute("silent", string.Empty) == "true";
			if (!silent)
			{
				Log(step);
			}
			switch (step.LocalName)
			{
				case "variable":
					PerformVariable(step);
					break;
				case "if":
					PerformIf(step);
					break;
				case "choose":
					PerformChoose(step);
					break;
				case "delete":
					PerformDelete(step);
					break;
				case "clean":
					PerformClean(step);
					break;
				case "execute":
					PerformExecute(step);
					break;
				case "browse":
					PerformBrowse(step);
					break;
				case "key":
					PerformKey(step);
					break;
				case "translate":
					PerformTranslate(step);
					break;
				case "document":
					PerformDocument(step, silent);
					break;
				default:
					throw new Exception(string.Format("Step '{0}' is not supported.", step.LocalName));
			}
		}

		/// <summary>
		/// Loads a document and runs the child steps with it as the current document. No document
		/// (a cached file that is current) skips the children.
		/// </summary>
		private void PerformDocument(XPathNavigator step, bool silent)
		{
			XPathNavigator document = CreateDocumentNavigator(step);
			if (document != null)
			{
				NavigatorStack.Push(document);
				try
				{
					ExecuteAllSteps(step);
				}
				finally
				{
					NavigatorStack.Pop();
				}
			}
			if (!silent)
			{
				Trace.WriteLine("end document");
			}
		}

		private void Log(XPathNavigator step)
		{
			StringBuilder text = new StringBuilder(step.LocalName);
			XPathNavigator attribute = step.Clone();
			if (attribute.MoveToFirstAttribute())
			{
				do
				{
					text.AppendFormat(" {0}=\"{1}\"", attribute.Name, attribute.Value);
				}
				while (attribute.MoveToNextAttribute());
			}
			Trace.WriteLine(text.ToString());
		}

		private void VerifyOutputPath(string path)
		{
			string folder = Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar));
			if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
		}

		/// <summary>
		/// A command-line build has no one to ask about a file that another program holds open:
		/// the file is left in place.
		/// </summary>
		private bool IgnoreInBuildMode(string path)
		{
			if (!BuildMode)
			{
				return false;
			}
			try
			{
				using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
				}
				return false;
			}
			catch (IOException)
			{
				Trace.WriteLine(string.Format("File \"{0}\" is in use and is left in place.", path));
				return true;
			}
		}

		#endregion
	}
}
