using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using VelsaLia.Properties;

namespace VelsaLia.Generator
{
	/// <summary>
	/// What the Project Explorer asks of the project: the program that edits its files (Visual
	/// Studio) and how it is previewed.
	/// </summary>
	public partial class ProjectBuilder : IDisposable
	{
		/// <summary>
		/// The Visual Studio program (the DevEnvFileName setting; a relative path is taken from the
		/// program's folder).
		/// </summary>
		public string DevEnvFileName
		{
			get
			{
				string fileName = Settings.Default.DevEnvFileName;
				if (string.IsNullOrEmpty(fileName))
				{
					return string.Empty;
				}
				return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ProjectBuilder).Assembly.Location), fileName.Replace('\\', Path.DirectorySeparatorChar)));
			}
		}

		/// <summary>
		/// True when Visual Studio is there; else the user is told.
		/// </summary>
		public bool CheckDevEnv()
		{
			if (File.Exists(DevEnvFileName))
			{
				return true;
			}
			MessageBox.Show("Visual Studio is not found.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return false;
		}

		/// <summary>
		/// The app's preview settings (appstudio.json in the project folder), empty when it has none.
		/// </summary>
		public JObject PreviewConfig
		{
			get
			{
				string fileName = Path.Combine(ProjectPath, "appstudio.json");
				return File.Exists(fileName) ? JObject.Parse(File.ReadAllText(fileName)) : new JObject();
			}
		}
	}
}
