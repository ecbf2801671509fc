using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using VelsaLia.Generator;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the generator asks of the project context: checks, data models, the log and the solution.
    /// </summary>
    public partial class ProjectContext
    {
        public const string DataModelNamespace = "urn:schemas-velsalia-com:data-model";

        private StringBuilder _log = new StringBuilder();

        /// <summary>
        /// A context without a window, for the checks of a command-line build.
        /// </summary>
        public ProjectContext(bool commandLine)
        {
        }

        /// <summary>
        /// The name the project's installed app and its shortcut go by.
        /// </summary>
        public string ProjectDisplayName
        {
            get { return ProjectBuilder.ProjectName; }
        }

        /// <summary>
        /// The generator's trace so far, kept while a window is open.
        /// </summary>
        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public static void Write(string message)
        {
            ProjectContext context = Current;
            if (context != null && context.MainForm != null)
            {
                lock (context._log)
                {
                    context._log.Append(message);
                }
            }
        }

        /// <summary>
        /// Traces each prerequisite of the build that this machine lacks: the web server and,
        /// when asked, the report viewer.
        /// </summary>
        public void VerifyPrerequisites(string targetFramework, string database, string connectionString, bool checkReports)
        {
            Trace.WriteLine("Verifying prerequisites.");
            if (!IISExpress.Enabled)
            {
                Trace.WriteLine("Prerequisite is missing: IIS Express.");
            }
            if (checkReports && Type.GetType("Microsoft.Reporting.WebForms.ReportViewer, Microsoft.ReportViewer.WebForms") == null)
            {
                Trace.WriteLine("Prerequisite is missing: Report Viewer.");
            }
        }

        /// <summary>
        /// Opens a file or solution, by default the project's own, in Visual Studio.
        /// </summary>
        public void ShowSolution(string path)
        {
            if (path == null)
            {
                string[] solutions = Directory.GetFiles(ProjectBuilder.ProjectPath, "*.sln");
                if (solutions.Length == 0)
                {
                    return;
                }
                path = solutions[0];
            }
            ProjectBuilder builder = ProjectBuilder.Current;
            if (builder.CheckDevEnv())
            {
                Process.Start(builder.DevEnvFileName, "\"" + path + "\"");
            }
        }

        #region Data models

        public class DataModelFile
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Schema { get; set; }
            public string Table { get; set; }
            public DateTime Modified { get; set; }
            public List<string> References { get; } = new List<string>();
        }

        /// <summary>
        /// The project's data models (*.model.xml); their pages are in the folder beside it.
        /// </summary>
        public static string GetDataModelsPath()
        {
            return Path.Combine(ProjectBuilder.ProjectPath, "app", "models");
        }

        /// <summary>
        /// Makes an identifier of a database name: letters and digits, each word capitalized when
        /// asked, words joined by the separator, cut to the length, with the suffix.
        /// </summary>
        public static string ConvertName(string name, bool capitalize, int maxLength, string separator, string suffix)
        {
            List<string> words = new List<string>();
            foreach (Match word in Regex.Matches(name, @"[\p{L}\p{Nd}]+"))
            {
                string text = word.Value;
                if (capitalize)
                {
                    text = char.ToUpperInvariant(text[0]) + text.Substring(1);
                }
                words.Add(text);
            }
            string result = string.Join(separator ?? string.Empty, words);
            if (result.Length == 0 || char.IsDigit(result[0]))
            {
                result = "_" + result;
            }
            if (result.Length > maxLength)
            {
                result = result.Substring(0, maxLength);
            }
            return result + suffix;
        }

        /// <summary>
        /// Builds the text of a data model for each table ("schema.name" or "name") from the
        /// project's database metadata: the table's columns, and through its foreign keys the first
        /// column of each parent table, following parent keys up to the discovery depth.
        /// </summary>
        public static string[] BuildDataModels(string providerName, string[] tableNames, int discoveryDepth, bool silent)
        {
            List<string> result = new List<string>();
            string metadata = ProjectBuilder.Current.DatabaseModel;
            if (string.IsNullOrEmpty(metadata))
            {
                return result.ToArray();
            }
            XPathNavigator database = new XPathDocument(new StringReader(metadata)).CreateNavigator();
            foreach (string tableName in tableNames)
            {
                int dot = tableName.IndexOf('.');
                string schema = dot == -1 ? string.Empty : tableName.Substring(0, dot);
                string name = tableName.Substring(dot + 1);
                XPathNavigator table = FindTable(database, schema, name);
                if (table == null)
                {
                    continue;
                }
                StringBuilder text = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = true;
                using (XmlWriter writer = XmlWriter.Create(text, settings))
                {
                    writer.WriteStartElement("dataModel", DataModelNamespace);
                    writer.WriteAttributeString("baseSchema", schema);
                    writer.WriteAttributeString("baseTable", name);
                    writer.WriteAttributeString("modified", DateTime.Now.ToString("s"));
                    List<string[]> lookups = new List<string[]>();
                    writer.WriteStartElement("foreignKeys");
                    WriteForeignKeys(writer, database, table, null, discoveryDepth, new List<string>(), lookups);
                    writer.WriteEndElement();
                    writer.WriteStartElement("columns");
                    XPathNodeIterator columns = table.Select("columns/column");
                    while (columns.MoveNext())
                    {
                        string column = columns.Current.GetAttribute("name", string.Empty);
                        writer.WriteStartElement("column");
                        writer.WriteAttributeString("name", column);
                        writer.WriteAttributeString("fieldName", ConvertName(column, true, int.MaxValue, null, string.Empty));
                        writer.WriteEndElement();
                    }
                    foreach (string[] lookup in lookups)
                    {
                        writer.WriteStartElement("column");
                        writer.WriteAttributeString("name", lookup[1]);
                        writer.WriteAttributeString("fieldName", ConvertName(lookup[0] + " " + lookup[1], true, int.MaxValue, null, string.Empty));
                        writer.WriteAttributeString("foreignKey", lookup[0]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                result.Add(text.ToString());
            }
            return result.ToArray();
        }

        private static XPathNavigator FindTable(XPathNavigator database, string schema, string name)
        {
            XPathNodeIterator tables = database.Select("/dataModel/table");
            while (tables.MoveNext())
            {
                if (tables.Current.GetAttribute("name", string.Empty) == name && tables.Current.GetAttribute("schema", string.Empty) == schema)
                {
                    return tables.Current.Clone();
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a key for each foreign key of the table, then the keys of its parent tables as
        /// keys derived from it; lookups receive the key and the parent's first other column.
        /// </summary>
        private static void WriteForeignKeys(XmlWriter writer, XPathNavigator database, XPathNavigator table, string baseKey, int depth, List<string> ids, List<string[]> lookups)
        {
            if (depth <= 0)
            {
                return;
            }
            XPathNodeIterator foreignKeys = table.Select("foreignKeys/foreignKey");
            while (foreignKeys.MoveNext())
            {
                XPathNavigator foreignKey = foreignKeys.Current;
                string parentSchema = foreignKey.GetAttribute("parentTableSchema", string.Empty);
                string parentName = foreignKey.GetAttribute("parentTableName", string.Empty);
                string id = (baseKey ?? string.Empty) + ConvertName(parentName, true, int.MaxValue, null, string.Empty);
                while (ids.Contains(id))
                {
                    id += "1";
                }
                ids.Add(id);
                writer.WriteStartElement("foreignKey");
                writer.WriteAttributeString("id", id);
                writer.WriteAttributeString("parentTableSchema", parentSchema);
                writer.WriteAttributeString("parentTableName", parentName);
                if (baseKey != null)
                {
                    writer.WriteAttributeString("baseForeignKey", baseKey);
                }
                List<string> keyColumns = new List<string>();
                XPathNodeIterator columns = foreignKey.Select("foreignKeyColumn");
                while (columns.MoveNext())
                {
                    writer.WriteStartElement("foreignKeyColumn");
                    writer.WriteAttributeString("columnName", columns.Current.GetAttribute("columnName", string.Empty));
                    writer.WriteAttributeString("parentColumnName", columns.Current.GetAttribute("parentColumnName", string.Empty));
                    writer.WriteEndElement();
                    keyColumns.Add(columns.Current.GetAttribute("parentColumnName", string.Empty));
                }
                writer.WriteEndElement();
                XPathNavigator parent = FindTable(database, parentSchema, parentName);
                if (parent == null)
                {
                    continue;
                }
                XPathNodeIterator parentColumns = parent.Select("columns/column");
                while (parentColumns.MoveNext())
                {
                    string column = parentColumns.Current.GetAttribute("name", string.Empty);
                    if (!keyColumns.Contains(column))
                    {
                        lookups.Add(new[] { id, column });
                        break;
                    }
                }
                WriteForeignKeys(writer, database, parent, id, depth - 1, ids, lookups);
            }
        }

        #endregion
    }
}
