/*
 * Carries out single steps of an XML project script, each handler reading its settings from
 * attributes of a step element and expanding them with ReplaceXPathExpressions or
 * ReplaceVariables. ExecuteAllSteps walks a step list in order and hands each child to
 * ExecuteStep. PerformIf and PerformChoose evaluate XPath tests against CurrentNavigator and call
 * back into ExecuteAllSteps for the chosen body. Script variables are shared through WriteVariable
 * and TryReadVariable, so a variable step must run before the steps that read it. Other handlers
 * launch processes or IIS Express, translate resources, delete or clean files under ProjectPath
 * and create a strong-name key, with translation state kept in _processResourcesTranslation and
 * _translationExceptions across recursive calls.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Globalization;
using System.Web.UI;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Management;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Runtime.Versioning;
using System.Linq;
using VelsaLia.UI;
using static VelsaLia.SystemTools.SystemTools;
using static VelsaLia.SystemTools.XmlTools;
using static VelsaLia.SystemTools.EncryptionTools;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using VelsaLia.SystemTools;

namespace VelsaLia.Generator
{
	public partial class ProjectBuilder: IDisposable
	{

		#region Execution Methods

		/// <summary>
		/// Stores a script variable named "$" plus the name attribute. The special name
		/// $SITE_CONTENT_VARIABLES derives fifteen site content variables from a data controller.
		/// Any other name gets its value from the select attribute, optionally appended to the old
		/// value, and the value is then traced unless the step is silent.
		/// </summary>
		private void PerformVariable(XPathNavigator navigator)
		{
			string name = "$" + navigator.GetAttribute("name", string.Empty);

			switch (name)
			{
				case "$SITE_CONTENT_VARIABLES":
					// Takes the first data controller in the current document whose name contains
					// any of the three spellings; the [1] keeps only that first match.
					XPathNavigator tableElement = CurrentNavigator.SelectSingleNode("/c:dataControllerCollection/c:dataController[contains(@name,'SiteContent') or contains(@name,'site_content') or contains(@name,'SITE_CONTENT')][1]", NamespaceManager);
					// An unset $TargetFramework counts as "3.5", so without that variable the else
					// branch writes all site content variables empty.
					string framework = TryReadVariable("$TargetFramework", "3.5");

					if (tableElement != null && framework != "3.5" && framework != "4.0")
					{
						WriteVariable("$SiteContentTableName", tableElement.GetAttribute("name", string.Empty));
						WriteVariable("$SiteContentControllerName", tableElement.GetAttribute("name", string.Empty));

						// Keys are lowercased with underscores removed, so "File_Name", "FileName"
						// and "FILENAME" all become "filename", while the value keeps the field's
						// real name; when two fields normalize to the same key, the later one
						// wins.
						SortedDictionary<string, string> fieldList = new SortedDictionary<string, string>();
						XPathNodeIterator fields = tableElement.Select("c:fields/c:field", NamespaceManager);

						string id = string.Empty;
						while (fields.MoveNext())
						{
							string fieldName = fields.Current.GetAttribute("name", string.Empty);
							// When several fields are marked as primary key, the last one read is
							// kept.
							if (fields.Current.GetAttribute("isPrimaryKey", string.Empty) == "true")
							{
								id = fieldName;
							}
							fieldList[fieldName.ToLower().Replace("_", string.Empty)] = fieldName;
						}

						// Without a primary key, "sitecontentid" is tried, then "id"; e.g. a field
						// SITE_CONTENT_ID gives key "sitecontentid" and id "SITE_CONTENT_ID". A
						// failed TryGetValue sets id to null, so null is written when neither key
						// exists.
						if (string.IsNullOrEmpty(id) && !fieldList.TryGetValue("sitecontentid", out id))
						{
							fieldList.TryGetValue("id", out id);
						}
						WriteVariable("$SiteContentSiteContentID", id);

						string fileName = string.Empty;
						// The plain name is preferred, and "datafilename" is tried only when
						// "filename" is absent; content type below follows the same two-step
						// lookup.
						if (!fieldList.TryGetValue("filename", out fileName))
						{
							fieldList.TryGetValue("datafilename", out fileName);
						}
						WriteVariable("$SiteContentFileName", fileName);

						string contentType = string.Empty;
						if (!fieldList.TryGetValue("contenttype", out contentType))
						{
							fieldList.TryGetValue("datacontenttype", out contentType);
						}
						WriteVariable("$SiteContentContentType", contentType);

						// From here each field is looked up by one normalized key only; a missing
						// field leaves the variable null, because TryGetValue resets its out value
						// on failure.
						string length = string.Empty;
						fieldList.TryGetValue("length", out length);
						WriteVariable("$SiteContentLength", length);

						string cacheProfile = string.Empty;
						fieldList.TryGetValue("cacheprofile", out cacheProfile);
						WriteVariable("$SiteContentCacheProfile", cacheProfile);

						string roles = string.Empty;
						fieldList.TryGetValue("roles", out roles);
						WriteVariable("$SiteContentRoles", roles);

						string roleExceptions = string.Empty;
						fieldList.TryGetValue("roleexceptions", out roleExceptions);
						WriteVariable("$SiteContentRoleExceptions", roleExceptions);

						string users = string.Empty;
						fieldList.TryGetValue("users", out users);
						WriteVariable("$SiteContentUsers", users);

						string userExceptions = string.Empty;
						fieldList.TryGetValue("userexceptions", out userExceptions);
						WriteVariable("$SiteContentUserExceptions", userExceptions);

						string schedule = string.Empty;
						fieldList.TryGetValue("schedule", out schedule);
						WriteVariable("$SiteContentSchedule", schedule);

						string scheduleExceptions = string.Empty;
						fieldList.TryGetValue("scheduleexceptions", out scheduleExceptions);
						WriteVariable("$SiteContentScheduleExceptions", scheduleExceptions);

						string createdDate = string.Empty;
						fieldList.TryGetValue("createddate", out createdDate);
						WriteVariable("$SiteContentCreatedDate", createdDate);

						string modifiedDate = string.Empty;
						fieldList.TryGetValue("modifieddate", out modifiedDate);
						WriteVariable("$SiteContentModifiedDate", modifiedDate);
					}
					else
					{
						// Without a matching controller, or on framework 3.5 or 4.0, the same
						// fifteen variables are still defined, all empty, so later steps that read
						// them find a value.
						WriteVariable("$SiteContentTableName", string.Empty);
						WriteVariable("$SiteContentControllerName", string.Empty);
						WriteVariable("$SiteContentSiteContentID", string.Empty);
						WriteVariable("$SiteContentFileName", string.Empty);
						WriteVariable("$SiteContentContentType", string.Empty);
						WriteVariable("$SiteContentLength", string.Empty);
						WriteVariable("$SiteContentCacheProfile", string.Empty);
						WriteVariable("$SiteContentRoles", string.Empty);
						WriteVariable("$SiteContentRoleExceptions", string.Empty);
						WriteVariable("$SiteContentUsers", string.Empty);
						WriteVariable("$SiteContentUserExceptions", string.Empty);
						WriteVariable("$SiteContentSchedule", string.Empty);
						WriteVariable("$SiteContentScheduleExceptions", string.Empty);
						WriteVariable("$SiteContentCreatedDate", string.Empty);
						WriteVariable("$SiteContentModifiedDate", string.Empty);
					}
					return;
				default:
					// The select attribute is wrapped in braces before expansion, e.g. select
					// "a/b" becomes "{a/b}".
					string select = string.Format("{{{0}}}", navigator.GetAttribute("select", string.Empty));
					string value = ReplaceXPathExpressions(select);

					// With an append attribute and a non-empty old value, the result is old value
					// + separator + new value, e.g. "a" + ";" + "b" gives "a;b"; an empty old
					// value leaves the new value alone, with no leading separator.
					XPathNavigator appendNode = navigator.SelectSingleNode("@append");
					if (appendNode != null)
					{
						string append = appendNode.Value;
						string existingValue = TryReadVariable(name, "");
						if(!string.IsNullOrEmpty(existingValue))
						{
							value = existingValue + append + value;
						}
					}

					// The variable is stored before masking, so only the traced text is shortened,
					// never the stored value.
					WriteVariable(name, value);
					if (navigator.GetAttribute("silent", string.Empty) != "true")
					{
						XPathNavigator sensitiveNode = navigator.SelectSingleNode("@sensitive");
						if (sensitiveNode != null && sensitiveNode.Value == "true" && !string.IsNullOrEmpty(value))
						{
							// Each key=value pair ending in ";" keeps the first quarter of its
							// value followed by stars, e.g. "Password=secret12;" has an
							// 8-character value, 8 / 4.0 = 2, giving "Password=se**********;".
							MatchCollection matches = Regex.Matches(value, @"(Password|Data Source|Initial Catalog|Database|Pwd)\s*=s*(.+?);", RegexOptions.IgnoreCase);
							if (matches.Count > 0)
							{
								foreach (Match match in matches)
								{
									string text = match.Groups[2].Value;
									string censored = text.Substring(0, Math.Max(0, Convert.ToInt32(text.Length / 4.0))) + "**********";
									value = value.Replace(match.Value, match.Groups[1].Value + "=" + censored + ";");
								}
							}
							else
							{
								// Without a recognized key, the first fifth of the whole value is
								// kept, e.g. 10 characters give 2 kept, "ab**********".
								value = value.Substring(0, Convert.ToInt32(value.Length / 5.0)) + "**********";
							}
						}
						Trace.WriteLine(string.Format("is equal to \"{0}\"", value));
					}
					return;
			}
		}


		/// <summary>
		/// Starts or clears an IIS Express preview described by the step's attributes. In build
		/// mode with browsing off it does nothing while IIS Express is enabled. The site name has
		/// spaces turned into underscores.
		/// </summary>
		private void PerformBrowse(XPathNavigator navigator)
		{
			if(BuildMode && !BuildModeBrowse && IISExpress.Enabled)
			{
				return;
			}
			IISExpressStartInfo startInfo = new IISExpressStartInfo();
			startInfo.Name = ReplaceXPathExpressions(navigator.GetAttribute("name", string.Empty)).Replace(' ', '_');
			startInfo.Path = ReplaceXPathExpressions(navigator.GetAttribute("path", string.Empty));
			startInfo.Port = ReplaceXPathExpressions(navigator.GetAttribute("port", string.Empty));
			startInfo.Framework = ReplaceXPathExpressions(navigator.GetAttribute("framework", string.Empty));
			startInfo.WindowsAuthentication = ReplaceXPathExpressions(navigator.GetAttribute("windowsAuthentication", string.Empty));
			startInfo.RelativePath = ReplaceXPathExpressions(navigator.GetAttribute("relativePath", string.Empty));
			startInfo.Preview = ReplaceXPathExpressions(navigator.GetAttribute("preview", string.Empty));
			startInfo.Client = ReplaceXPathExpressions(navigator.GetAttribute("client", string.Empty));

			bool clear = navigator.GetAttribute("clear", string.Empty) == "true";
			if (!clear) // browse
			{
				JObject jsonObject = null;
				// appstudio.json is expected one folder above the site path.
				string appStudioConfig = Path.GetFullPath(Path.Combine(startInfo.Path, @"..\appstudio.json"));
				if (File.Exists(appStudioConfig))
				{
					// A file that cannot be read or parsed is handled like a missing one and
					// rewritten below.
					try
					{
						jsonObject = JObject.Parse(File.ReadAllText(appStudioConfig));
						// A url other than ":" plus the studio port also forces a rewrite.
						if (Convert.ToString(jsonObject["url"]) != ":" + LibraryDownloader.StudioPort.ToString())
						{
							jsonObject = null;
						}
					}
					catch (Exception)
					{
					}
				}

				if (jsonObject == null)
				{
					// The rewritten file holds only the url property, so other properties of an
					// older file are dropped.
					jsonObject = new JObject(new JProperty("url", ":" + LibraryDownloader.StudioPort.ToString()));
					File.WriteAllText(appStudioConfig, jsonObject.ToString(Newtonsoft.Json.Formatting.Indented));
				}

				IISExpress.Start(startInfo, true);
			}
			else // clear 
			{
				IISExpress.ClearPreview(startInfo);
			}
		}


		private void PerformExecute(XPathNavigator navigator)
		{
			string fileName = ReplaceXPathExpressions(navigator.GetAttribute("fileName", string.Empty));

			if (string.IsNullOrEmpty(fileName))
			{
				throw new Exception("Element 'execute' required 'fileName' attribute.");
			}
			if (BuildMode && !BuildModeBrowse && fileName.StartsWith("http://"))
			{
				return;
			}

			string programPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			// When the given Program Files path does not exist, the 32-bit Program Files folder is
			// tried by inserting " (x86)". Mono names no Program Files folder.
			if (programPath.Length > 0 && fileName.StartsWith(programPath) && !File.Exists(fileName))
			{
				fileName = fileName.Replace(programPath, programPath + " (x86)");
			}

			string arguments = ReplaceXPathExpressions(navigator.GetAttribute("arguments", string.Empty));
			if(fileName.Equals("VelsaLia.exe", StringComparison.OrdinalIgnoreCase)
				&& string.IsNullOrEmpty(arguments))
			{
				return;
			}
			string runas = navigator.GetAttribute("runas", string.Empty);
			if (navigator.GetAttribute("mode", string.Empty) == "wait")
			{
				Process process = new Process();
				process.StartInfo.FileName = fileName;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.Arguments = arguments;
				process.StartInfo.RedirectStandardOutput = true;
				process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
				if (process.Start())
				{
					process.BeginOutputReadLine();
					// Waits at most 10 * 60 * 1000 ms, ten minutes; after the timeout the step
					// moves on and Close only releases the handle without ending the process.
					process.WaitForExit(10 * 60 * 1000);
				}
				process.Close();
			}
			else
			{

				Process[] processes = Process.GetProcesses();

				bool processExists = false;
				// Must equal the WMI CommandLine text exactly: quoted file name, one space,
				// arguments; with empty arguments it ends in a trailing space.
				string command = $"\"{fileName}\" {arguments}";


				// Each WMI result is disposed by its own using block, and the search stops at the
				// first matching command line.
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select CommandLine, ExecutablePath from win32_process"))
				using (ManagementObjectCollection results = searcher.Get())
				foreach (ManagementObject process in results)
				{
					using (process)
					{
						if ((string)process["CommandLine"] == command)
						{
							processExists = true;
							break;
						}
					}
				}
				if (!processExists)
				{
					Match solutionMatch = Regex.Match(fileName, @"^file://(.+?\.sln)$");
					if (solutionMatch.Success && File.Exists(solutionMatch.Groups[1].Value))
					{
						if (Regex.IsMatch(File.ReadAllText(solutionMatch.Groups[1].Value), @"Format Version 12\.00"))
						{
							ProjectContext.Current.ShowSolution(null);
						}
						return;
					}
					ProcessStartInfo processInfo = new ProcessStartInfo(fileName, arguments);
					// The runas verb asks the shell for elevation. Without it, .exe files start
					// directly with UseShellExecute off, while other targets keep the default
					// shell handling so they open with their associated program.
					if (runas == "true")
					{
						processInfo.Verb = "runas";
					}
					else if (Path.GetExtension(fileName).Equals(".exe", StringComparison.OrdinalIgnoreCase))
					{
						processInfo.UseShellExecute = false;
					}
					try
					{
						Process.Start(processInfo);
					}
					catch (Win32Exception exception)
					{
						// Native error 2 is the Win32 file-not-found code; the start is retried
						// once with default settings, which drops runas and the direct-start
						// setting. Any other Win32 error is rethrown.
						if (exception.NativeErrorCode == 2)
						{
							processInfo = new ProcessStartInfo(fileName, arguments);
							Process.Start(processInfo);
						}
						else
						{
							throw exception;
						}
					}
				}

			}
		}


		/// <summary>
		/// Static entry point that delegates to the Current builder instance.
		/// </summary>
		public static string ResourceFileName(string filename)
		{
			return Current.ConvertResourceFileName(filename);
		}


		/// <summary>
		/// Maps a resource file name to the name written to disk. Mangling is decided once per
		/// instance from _projectId and is off for three named project types. Names under
		/// LibraryRoot, "ClientLibrary." files and, in Web App or Azure Factory projects, paths
		/// containing \WebApp\, \WebRoleN\ or \app\ are returned unchanged.
		/// </summary>
		private string ConvertResourceFileName(string filename)
		{
			if (!_mangleResources.HasValue)
			{
				_mangleResources = _projectId != "Web Site Factory" && _projectId != "Mobile Factory" && _projectId != "Test Bench";
			}

			if (!_mangleResources.Value || filename.StartsWith(LibraryRoot))
			{
				return filename;
			}

			string baseName = Path.GetFileNameWithoutExtension(filename);
			if (baseName.StartsWith("ClientLibrary."))
			{
				return filename;
			}

			string dir = Path.GetDirectoryName(filename);
			if(Regex.IsMatch(_projectId, @"(Web App|Azure) Factory")
				&& Regex.IsMatch(filename, @"\\(Web(App|Role\d)|app)\\", RegexOptions.IgnoreCase | RegexOptions.Compiled))
			{
				return filename;
			}


			// With a two-character culture part, "_" is appended: "Resources.fr.txt" has base
			// "Resources.fr", length 12, last dot at 9 = 12 - 3, giving "Resources.fr_.txt".
			// Otherwise hyphens after the last dot become underscores: "Resources.fr-FR.txt" gives
			// "Resources.fr_FR.txt". A base name without a dot is left as it is.
			string extension = Path.GetExtension(filename);
			int indexOfDot = baseName.LastIndexOf('.');
			if (indexOfDot != -1 && indexOfDot == baseName.Length - 3)
			{
				baseName += "_";
			}
			else if (indexOfDot != -1)
			{
				baseName = baseName.Substring(0, indexOfDot) + baseName.Substring(indexOfDot).Replace("-", "_");
			}

			return Path.Combine(dir, baseName + extension);
		}


		/// <summary>
		/// Starts a translation pass over a folder tree. Path defaults to LibraryPath, pattern to
		/// "*.*" and cultures to "en"; a missing folder or an empty dictionary attribute ends the
		/// step. The dictionary path is relative to ProjectPath.
		/// </summary>
		public void PerformTranslate(XPathNavigator navigator)
		{
			string path = ReplaceXPathExpressions(navigator.GetAttribute("path", string.Empty));
			if (string.IsNullOrEmpty(path))
			{
				path = ProjectBuilder.LibraryPath;
			}
			if (!Directory.Exists(path))
			{
				return;
			}
			string patterns = ReplaceXPathExpressions(navigator.GetAttribute("pattern", string.Empty));
			if (string.IsNullOrEmpty(patterns))
			{
				patterns = "*.*";
			}
			string cultures = ReplaceXPathExpressions(navigator.GetAttribute("cultures", string.Empty));
			if (string.IsNullOrEmpty(cultures))
			{
				cultures = "en";
			}
			string dictionary = ReplaceXPathExpressions(navigator.GetAttribute("dictionary", string.Empty));
			if (string.IsNullOrEmpty(dictionary))
			{
				return;
			}

			dictionary = Path.Combine(ProjectPath, dictionary);

			// Set before each pass so the Resources.txt handling in InternalTranslateFolder runs
			// once per pass, and a new exception list is started for it.
			_processResourcesTranslation = true;
			_translationExceptions = new SortedDictionary<string, string>();

			// Cultures are a ";"-separated list with all spaces removed.
			InternalTranslateFolder(path, patterns, cultures.Replace(" ", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), dictionary);
		}


		/// <summary>
		/// Runs the token extractor on matching files in one folder and then recurses into
		/// subfolders. Without IsUnlimited only the first culture is used. Each culture entry is
		/// split on commas, and the part after the first comma serves as the culture name.
		/// </summary>
		private void InternalTranslateFolder(string path, string patterns, string[] cultures, string dictionary)
		{
			if(!IsUnlimited && cultures.Length > 1)
			{
				cultures = new[] {cultures[0]};
			}

			// Only on the first folder of a pass with a dictionary named Resources.txt: for each
			// culture, the library's Resources.{culture}.txt is copied beside the dictionary if no
			// copy exists under its resource file name. The library Resources.txt is then written
			// to the dictionary path, extracted for that one culture and deleted again. Clearing
			// the flag keeps subfolders from repeating this.
			if (Path.GetFileName(dictionary).Equals("Resources.txt", StringComparison.OrdinalIgnoreCase)
				&& _processResourcesTranslation)
			{
				foreach (string localization in cultures)
				{
					string culture = localization.Split(new[] { ',' })[1];
					string fileName = string.Format("Resources.{0}.txt", culture);

					string sourceFile = Path.Combine(ProjectBuilder.LibraryRoot, string.Format(@"_Localization\{0}\{1}", culture, fileName));
					string targetFile = Path.Combine(Path.GetDirectoryName(dictionary), fileName);

					if (!File.Exists(ResourceFileName(targetFile)) && File.Exists(sourceFile))
					{
						File.WriteAllText(ResourceFileName(targetFile), File.ReadAllText(sourceFile), Encoding.UTF8);
					}

					string resourceDictionary = Path.Combine(ProjectBuilder.LibraryRoot, @"_Localization\Resources.txt");
					File.WriteAllText(dictionary, File.ReadAllText(resourceDictionary), Encoding.UTF8);
					TranslationTokenExtractor extractor = new TranslationTokenExtractor(path, new[] { localization }, resourceDictionary, _translationExceptions);
					extractor.Execute(dictionary);
					File.Delete(dictionary);
				}
				_processResourcesTranslation = false;
			}

			// Patterns are comma-separated. A trailing "!" is removed from the file mask and also
			// marks the matched files for scanning of ^Token^ markers, whose tokens are stored in
			// _translationExceptions.
			foreach (string pattern in patterns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string basicPattern = pattern;
				bool suppress = false;
				if (pattern.EndsWith("!"))
				{
					basicPattern = pattern.Substring(0, pattern.Length - 1);
					suppress = true;
				}
				string[] files = Directory.GetFiles(path, basicPattern);
				if (files.Length != 0)
				{
					// Each extractor gets the same _translationExceptions dictionary, so tokens
					// found in one folder are shared with every extractor of the pass.
					TranslationTokenExtractor extractor = new TranslationTokenExtractor(path, cultures, dictionary, _translationExceptions);

					foreach (string filePath in files)
					{
						// .txt files are not extracted but are still scanned when the pattern ends
						// in "!".
						if (!Path.GetExtension(filePath).Equals(".txt", StringComparison.OrdinalIgnoreCase))
						{
							extractor.Execute(filePath);
						}
						if (suppress)
						{
							string fileText = File.ReadAllText(filePath);
							// E.g. "^Save^" in the file stores "Save" as both key and value.
							for (Match match = Regex.Match(fileText, @"\^(\w+)\^"); match.Success; match = match.NextMatch())
							{
								_translationExceptions[match.Groups[1].Value] = match.Groups[1].Value;
							}
						}
					}
				}
				// For pattern "*.js" in a folder named "js", a sys\culture\{name}.js script is
				// written for each culture except en-US. Files already present are never
				// overwritten, and the folder is created only when the first script is written.
				if (pattern == "*.js" && Path.GetFileName(path) == "js")
				{
					string cultureScriptFolder = Path.Combine(path, "sys", "culture");
					Hashtable processedCultures = new Hashtable();
					bool createCultureFolder = !Directory.Exists(cultureScriptFolder);
					if (!createCultureFolder)
					{
						foreach (string file in Directory.GetFiles(cultureScriptFolder))
						{
							// GetFiles returns full paths, which match the Path.Combine form of
							// cultureScriptFile used in the lookup below.
							processedCultures.Add(file, null);
						}
					}

					foreach (string localizedCulture in cultures)
					{
						try
						{
							string localizedCurrentCulture = localizedCulture.Split(new[] { ',' })[1];
							if (localizedCurrentCulture != "en-US")
							{
								CultureInfo culture = new CultureInfo(localizedCurrentCulture);
								string cultureScriptFile = Path.Combine(cultureScriptFolder, culture.Name + ".js");

								if (!processedCultures.Contains(cultureScriptFile))
								{
									string cultureScriptBlock = ClientCultureInfo.GetClientCultureScriptBlock(culture);
									if (cultureScriptBlock != null)
									{
										if (createCultureFolder)
										{
											createCultureFolder = false;
											Directory.CreateDirectory(cultureScriptFolder);
										}
										File.WriteAllText(cultureScriptFile, cultureScriptBlock, Encoding.UTF8);
									}
								}
							}
						}
						catch (Exception exception)
						{
							// A culture that fails, e.g. through an unknown name, is logged to the
							// console and skipped, so the rest still get scripts.
							Console.WriteLine("Error generating file for culture \"{0}\":\n{1}.", localizedCulture, exception.Message);
						}
					}
				}
			}
			foreach (string subfolder in Directory.GetDirectories(path))
			{
				// Subfolders whose lowercased name is in NoTranslationFolders are skipped; the
				// others get the already trimmed culture list.
				if (Array.IndexOf<string>(NoTranslationFolders, Path.GetFileName(subfolder).ToLower()) == -1)
				{
					InternalTranslateFolder(subfolder, patterns, cultures, dictionary);
				}
			}
		}


		/// <summary>
		/// Traces each line of redirected output from a process started in wait mode; the last
		/// event of a stream carries null Data.
		/// </summary>
		public void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			Trace.WriteLine(e.Data);
		}


		/// <summary>
		/// Runs the body of the first ontime:when whose test passes and stops there; if none
		/// passes, the ontime:otherwise steps run. The silent attribute of choose only controls its
		/// own trace lines, and each when has its own silent attribute, read by PerformIf.
		/// </summary>
		private void PerformChoose(XPathNavigator navigator)
		{
			bool silent = navigator.GetAttribute("silent", string.Empty) == "true";
			XPathNodeIterator iterator = navigator.Select("ontime:when", NamespaceManager);

			bool found = false;
			while (iterator.MoveNext())
			{
				if (!silent)
				{
					Log(iterator.Current);
				}
				if (PerformIf(iterator.Current))
				{
					found = true;
					break;
				}
			}

			if (!found)
			{
				XPathNavigator otherwiseNavigator = navigator.SelectSingleNode("ontime:otherwise", NamespaceManager);
				if (otherwiseNavigator != null)
				{
					if (!silent)
					{
						Log(otherwiseNavigator);
					}

					ExecuteAllSteps(otherwiseNavigator);
					if (!silent)
					{
						Trace.WriteLine("end otherwise");
					}
				}
			}
			if (!silent)
			{
				Trace.WriteLine("end choose");
			}
		}


		/// <summary>
		/// Deletes a file, a directory or a wildcard set of files under ProjectPath. A "*" in the
		/// path turns the last segment into a file mask applied to its folder only, without
		/// subfolders. IgnoreInBuildMode is checked only for single files. Access errors show a
		/// message box and end the step; other exceptions propagate.
		/// </summary>
		private void PerformDelete(XPathNavigator navigator)
		{
			string path = navigator.GetAttribute("path", string.Empty);
			if (string.IsNullOrEmpty(path))
			{
				throw new Exception("Element 'delete' requires 'path' attribute.");
			}

			path = Path.Combine(ProjectPath, ReplaceXPathExpressions(path));

			try
			{
				if (path.Contains("*"))
				{
					string name = Path.GetFileName(path);
					path = Path.GetDirectoryName(path);

					if (Directory.Exists(path))
					{
						foreach (string filePath in Directory.GetFiles(path, name))
						{
							File.Delete(filePath);
						}
					}
				}
				else if (File.Exists(path))
				{
					if (IgnoreInBuildMode(path))
					{
						return;
					}
					File.Delete(path);
				}
				else if (Directory.Exists(path))
				{
					// A directory holding .svn is emptied while its .svn folders are kept.
					if (Directory.Exists(Path.Combine(path, ".svn")))
					{
						DeleteSvnDirectory(path);
					}
					else
					{
						Directory.Delete(path, true);
					}
				}
			}
			catch (UnauthorizedAccessException exception)
			{
				MessageBox.Show("Cannot delete file: " + exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}

		}


		/// <summary>
		/// Deletes files and subfolders but keeps each folder that holds a .svn folder itself or in
		/// any subfolder, returning true when this folder must stay. E.g. with a\b\.svn and a\c, c
		/// is removed, while b and a are kept. Failures to delete a file or folder are ignored.
		/// </summary>
		private bool DeleteSvnDirectory(string path)
		{
			bool keep = false;

			// delete folders
			foreach (string subpath in Directory.GetDirectories(path))
			{
				if (Path.GetFileName(subpath).Equals(".svn", StringComparison.InvariantCultureIgnoreCase))
				{
					keep = true;
				}
				else if (DeleteSvnDirectory(subpath))
				{
					keep = true;
				}
			}

			// delete files
			foreach (string filepath in Directory.GetFiles(path))
			{
				try
				{
					File.Delete(filepath);
				}
				catch (Exception)
				{
				}
			}

			// delete directory
			if (!keep)
			{
				try
				{
					Directory.Delete(path);
				}
				catch (Exception)
				{
				}
			}

			return keep;
		}


		/// <summary>
		/// Cleans a folder under ProjectPath. CleanFolder first deletes every file matching
		/// CleanPatterns, without trace messages.
		/// </summary>
		private void PerformClean(XPathNavigator navigator)
		{
			string path = navigator.GetAttribute("path", string.Empty);

			if (string.IsNullOrEmpty(path))
			{
				throw new Exception("Element 'clean' requires 'path' attribute.");
			}
			path = Path.Combine(ProjectPath, ReplaceXPathExpressions(path));

			if (Directory.Exists(path))
			{
				CleanFolder(path, CleanPatterns, false);

				// Unless debug expands to "true", each file matched by UncompressedCleanPatterns
				// causes its uncompressed sibling to be deleted.
				bool debug = "true" == ReplaceXPathExpressions(navigator.GetAttribute("debug", string.Empty));
				if (!debug)
				{
					foreach (string pattern in UncompressedCleanPatterns)
					{
						string subpath = Path.GetDirectoryName(pattern);
						string folder = Path.Combine(path, subpath);
						// Pattern parts are split as folder and file mask.
						string mask = Path.GetFileName(pattern);
						// An empty subpath means the mask is applied to the cleaned folder itself.
						if (string.IsNullOrEmpty(subpath) || Directory.Exists(folder))
						{
							string[] files = Directory.GetFiles(folder, mask);
							foreach (string file in files)
							{
								string extension = Path.GetExtension(file);
								// Stripping two extensions maps e.g. "app.min.js" to "app.js",
								// the uncompressed copy, which is deleted.
								string baseName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
								string uncompressed = Path.Combine(Path.GetDirectoryName(file), baseName + extension);
								if (File.Exists(uncompressed))
								{
									File.Delete(uncompressed);
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Deletes the files matching each pattern, where a pattern may carry a relative folder,
		/// e.g. "js\*.map" gives folder path\js and mask "*.map". Trace messages print the path
		/// relative to ProjectPath, so they assume files below it.
		/// </summary>
		private void CleanFolder(string path, string[] patterns, bool showMessages)
		{
			if (Directory.Exists(path))
			{
				foreach (string pattern in patterns)
				{
					string subpath = Path.GetDirectoryName(pattern);
					string folder = Path.Combine(path, subpath);
					if (string.IsNullOrEmpty(subpath) || Directory.Exists(folder))
					{
						foreach (string file in Directory.GetFiles(folder, Path.GetFileName(pattern)))
						{
							if (showMessages)
							{
								Trace.WriteLine("Deleting legacy file \"" + file.Substring(ProjectBuilder.ProjectPath.Length + 1) + "\".");
							}
							File.Delete(file);
						}
					}
				}
				// The folder is removed recursively once no file is left in it or its subfolders.
				if (!Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any())
				{
					Directory.Delete(path, true);
				}
			}
		}



		/// <summary>
		/// Evaluates the test and runs the body when it passes.
		/// </summary>
		private bool PerformIf(XPathNavigator navigator)
		{
			return PerformIf(navigator, false);
		}


		/// <summary>
		/// Variables in the test are replaced, and it is then evaluated as XPath against
		/// CurrentNavigator. It passes when the result is true or a non-empty node set; numbers and
		/// strings never pass. With evaluateOnly set, no body runs and nothing is traced, which is
		/// how retract tests are checked.
		/// </summary>
		private bool PerformIf(XPathNavigator navigator, bool evaluateOnly)
		{
			string test = navigator.GetAttribute("test", string.Empty);
			if (string.IsNullOrEmpty(test))
			{
				throw new Exception("Elements 'if' and 'when' require 'test' attribute.");
			}

			bool passed = false;
			test = ReplaceVariables(test);
			object result = CurrentNavigator.Evaluate(test, NamespaceManager);
			passed = (result is bool && (bool)result || result is XPathNodeIterator && ((XPathNodeIterator)result).MoveNext());

			if (!evaluateOnly)
			{
				bool silent = navigator.GetAttribute("silent", string.Empty) == "true";

				if (passed)
				{
					if (!silent)
					{
						Trace.WriteLine("test passed");
					}
					ExecuteAllSteps(navigator);
				}
				if (!silent)
				{
					Trace.WriteLine("end " + navigator.LocalName);
				}
			}
			return passed;
		}


		/// <summary>
		/// Runs the ontime:* children in order while counting them in i. A retract child whose test
		/// passes restarts the list the given number of steps earlier, and the do loop repeats for
		/// as long as a retract is pending.
		/// </summary>
		private void ExecuteAllSteps(XPathNavigator navigator)
		{
			XPathNodeIterator iterator = navigator.Select("ontime:*", NamespaceManager);
			int i = 0;
			int retract = 0;

			do
			{
				if (retract > 0)
				{
					// Resumes retract steps before the retract element: a retract at index 5 with
					// steps="2" gives 5 - 2 = 3, skips children 0 to 2, and continues at child 3.
					// Steps larger than i restart from the first child.
					int steps = i - retract;
					retract = 0;
					i = 0;
					iterator = navigator.Select("ontime:*", NamespaceManager);
					while (steps-- > 0 && iterator.MoveNext())
					{
						i++;
					}
				}

				while (iterator.MoveNext())
				{
					if (iterator.Current.Name == "retract")
					{
						Log(iterator.Current);

						XPathNavigator documentNavigator = null;
						try
						{
							// A retract whose document cannot be built is traced and passed over,
							// and execution goes on with the next step.
							documentNavigator = CreateDocumentNavigator(iterator.Current);
						}
						catch (Exception exception)
						{
							Trace.WriteLine(exception.Message);
							Trace.WriteLine("continue execution of the project script without retracting");
						}
						if (documentNavigator != null)
						{
							// The document is pushed so the test is evaluated against it rather
							// than the project document, then popped again.
							NavigatorStack.Push(documentNavigator);
							bool executeRetract = PerformIf(iterator.Current, true);
							NavigatorStack.Pop();

							if (executeRetract)
							{
								// In build mode a passing retract ends the program with exit code
								// 100, after printing the document's ontime:error text or a
								// generic message and ending the trace session.
								if (BuildMode)
								{
									Console.WriteLine();
									XPathNavigator errorNode = documentNavigator.SelectSingleNode("/ontime:error", NamespaceManager);
									if (errorNode != null)
									{
										Console.WriteLine(errorNode.Value);
									}
									else
									{
										Console.WriteLine("Retracting is not performed in command line mode.");
									}
									OnTimeTraceListener.Current.EndSession();
									Environment.Exit(100);
								}

								// A missing, unparsable or zero steps value leaves retract at 0,
								// so the break ends this step list without running the steps after
								// the retract.
								int.TryParse(iterator.Current.GetAttribute("steps", string.Empty), out retract);
								Trace.WriteLine(string.Format("retracting {0} steps", retract));
								break;
							}
							Trace.WriteLine("continue execution of the project script without retracting");
						}
					}
					else
					{
						ExecuteStep(iterator.Current);
					}

					i++;
				}
			}
			while (retract > 0);
		}


		/// <summary>
		/// Creates a strong-name key file at the output path under ProjectPath when none exists
		/// yet. The last sn.exe found is run with -k and the output path, waiting up to ten
		/// minutes; if that leaves no file, the library's _Shared\key.snk is copied instead.
		/// </summary>
		private void PerformKey(XPathNavigator navigator)
		{
			string output = navigator.GetAttribute("output", string.Empty);

			if (string.IsNullOrEmpty(output))
			{
				throw new Exception("Element 'copy' is missing attribute 'output'.");
			}

			output = Path.Combine(ProjectPath, ReplaceXPathExpressions(output));
			VerifyOutputPath(output);

			if(!File.Exists(output))
			{

				List<string> strongNameList = new List<string>();
				EnumerateStrongNameUtilities(strongNameList);
				if (strongNameList.Count > 0)
				{
					string fileName = strongNameList[strongNameList.Count - 1];
					string arguments = string.Format("-k \"{0}\"", output);
					Trace.Write(string.Format("Executing '{0} {1}'", fileName, arguments));
					Process process = new Process();
					process.StartInfo.FileName = fileName;
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.Arguments = arguments;
					if (process.Start())
					{
						process.WaitForExit(10 * 60 * 1000);
					}
					process.Close();
				}
				if (!File.Exists(output))
				{
					Trace.WriteLine("Strong Name Utility has not been found. Using the library key pair.");
					File.Copy(Path.Combine(ProjectBuilder.LibraryRoot, @"_Shared\key.snk"), output);
				}
			}
		}


		/// <summary>
		/// Looks in Program Files (x86)\Microsoft SDKs\Windows, or in Program Files when that
		/// folder is missing, and adds bin\sn.exe from each direct subfolder where it exists, in
		/// the order GetDirectories returns them.
		/// </summary>
		private void EnumerateStrongNameUtilities(List<string> list)
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)", @"Microsoft SDKs\Windows");
			if(!Directory.Exists(path))
			{
				path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft SDKs\Windows");
			}
			if (!Directory.Exists(path))
			{
				return;
			}

			foreach (string subPath in Directory.GetDirectories(path))
			{
				string exePath = Path.Combine(subPath, @"bin\sn.exe");
				if (File.Exists(exePath))
				{
					list.Add(exePath);
				}
			}
		}
		#endregion
	}

}
