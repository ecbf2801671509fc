using System.IO;

namespace VelsaLia.Generator
{
	// Client scripts and themes of the Client folder. Plain forms that the start-up work
	// (ProjectBuilderCleanup, client themes and scripts) replaces.
	public partial class ProjectBuilder
	{
		/// <summary>
		/// Copies the client scripts of the Client folder into the Library's client files.
		/// </summary>
		private static void GenerateClientJavaScript()
		{
			string target = Path.Combine(LibraryRoot, "_Client", "Scripts");
			Directory.CreateDirectory(target);
			foreach (string script in Directory.GetFiles(ClientScriptsPath, "*.js"))
			{
				File.Copy(script, Path.Combine(target, Path.GetFileName(script)), true);
			}
		}

		/// <summary>
		/// Adds a theme's style sheet to the theme being built.
		/// </summary>
		private static void ProcessStyleSheet(string themeFile)
		{
			StyleSheetBuilder.Current.Append(File.ReadAllText(themeFile));
		}
	}
}
