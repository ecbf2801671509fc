using Ionic.Zip;
using System.IO;
using System.Text.RegularExpressions;

namespace VelsaLia.Generator
{
	// Client scripts and themes of the Client folder, and folder archives of the backups.
	public partial class ProjectBuilder
	{
		/// <summary>
		/// Writes the Library's client scripts into the Client folder. A file is rewritten only
		/// when its text changed.
		/// </summary>
		private static void GenerateClientJavaScript()
		{
			foreach (string script in Directory.GetFiles(Path.Combine(LibraryRoot, "_Client", "Scripts"), "*.js"))
			{
				string text = File.ReadAllText(script);
				string target = Path.Combine(ClientScriptsPath, Path.GetFileName(script));
				if (!File.Exists(target) || File.ReadAllText(target) != text)
				{
					File.WriteAllText(target, text);
				}
			}
		}

		/// <summary>
		/// Adds a theme's style sheet to the theme being built. Each image that a rule references
		/// relative to the theme file is recorded with its name in the theme folder, and the rule
		/// points at that name.
		/// </summary>
		private static void ProcessStyleSheet(string themeFile)
		{
			StyleSheetBuilder builder = StyleSheetBuilder.Current;
			builder.CurrentPath = Path.GetDirectoryName(themeFile);
			string text = Regex.Replace(File.ReadAllText(themeFile), @"url\(\s*(['""]?)([^'""\)]+)\1\s*\)", m =>
			{
				string url = m.Groups[2].Value.Trim();
				if (url.Contains(":") || url.StartsWith("/"))
				{
					return m.Value;
				}
				string imageFile = Path.GetFullPath(Path.Combine(builder.CurrentPath, url.Replace('/', Path.DirectorySeparatorChar)));
				if (!File.Exists(imageFile))
				{
					return m.Value;
				}
				string name = builder.ThemeImagePrefix + Path.GetFileName(imageFile);
				builder.ImageFiles[imageFile] = name;
				return "url(" + m.Groups[1].Value + name + m.Groups[1].Value + ")";
			});
			builder.Append(text);
		}

		/// <summary>
		/// Adds the files of a folder and its subfolders to the archive, named relative to the base folder.
		/// </summary>
		public static void ZipFolder(ZipFile zip, string folder, string baseFolder)
		{
			string directoryInArchive = folder.Substring(baseFolder.Length).Trim('\\', '/');
			foreach (string file in Directory.GetFiles(folder))
			{
				zip.AddFile(file, directoryInArchive);
			}
			foreach (string subfolder in Directory.GetDirectories(folder))
			{
				ZipFolder(zip, subfolder, baseFolder);
			}
		}
	}
}
