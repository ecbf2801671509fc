using System;
using System.IO;
using System.Xml.XPath;

namespace VelsaLia.Generator
{
	/// <summary>
	/// The project's code settings, read by CodeGenerator from the "language" element of the
	/// project file (DataAquarium.Project.xml), for example
	/// &lt;language bracingStyle="C" verbatimOrder="true" autoEventWireup="false" memberFieldPrefix="m"&gt;VisualBasic&lt;/language&gt;.
	/// </summary>
	public partial class ProjectBuilder : IDisposable
	{
		private XPathNavigator _languageSettings;

		private XPathNavigator LanguageSettings
		{
			get
			{
				if (_languageSettings == null && File.Exists(ProjectFileName()))
				{
					_languageSettings = new XPathDocument(ProjectFileName()).CreateNavigator().SelectSingleNode("p:project/p:language", NamespaceManager);
				}
				return _languageSettings;
			}
		}

		/// <summary>
		/// The CodeDom provider of the project's language: "CSharp" (the default) or "VisualBasic".
		/// </summary>
		public string ProviderName
		{
			get
			{
				string language = LanguageSettings == null ? string.Empty : LanguageSettings.Value.Trim();
				return string.IsNullOrEmpty(language) ? "CSharp" : language;
			}
		}

		public bool HasProviderOption(string name)
		{
			return LanguageSettings != null && LanguageSettings.Clone().MoveToAttribute(name, string.Empty);
		}

		public string ReadProviderOption(string name)
		{
			return LanguageSettings == null ? string.Empty : LanguageSettings.GetAttribute(name, string.Empty);
		}

		/// <summary>
		/// The prefix of generated member fields: "_" (the default) lower-cases the letter after it,
		/// any other prefix upper-cases it.
		/// </summary>
		public string MemberFieldPrefix
		{
			get
			{
				string prefix = ReadProviderOption("memberFieldPrefix");
				return string.IsNullOrEmpty(prefix) ? "_" : prefix;
			}
		}
	}
}
