// Until the designer data part brings in XmlBuilder.cs: the members of XmlBuilder that the
// generator calls (a document step with useLog="true"). Delete this file then.
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Designer
{
	public class XmlBuilder
	{
		private XPathNavigator _navigator;

		private XmlBuilder(string filename)
		{
			XmlDocument document = new XmlDocument();
			document.Load(filename);
			_navigator = document.CreateNavigator();
		}

		public XPathNavigator Navigator => _navigator;

		public static XmlBuilder Connect(string filename)
		{
			return new XmlBuilder(filename);
		}
	}
}
