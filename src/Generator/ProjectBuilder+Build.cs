/*
 * Prepares the XML inputs a build reads and keeps the project's data model files in step with the
 * database metadata. CreateDocumentNavigator turns a document element's path attribute into one of
 * three things: a navigator over an XML file, a log-backed document, or a generated listing of a
 * folder tree. Along the way it may check prerequisites, delete cached baseline files, and write
 * one .model.xml file per selected table. ValidateDataModels loads those model files through
 * GetDataModels and removes foreign keys and columns that DatabaseModel no longer contains, with
 * ValidateDataModelForeignKey walking chains of derived keys. The remaining members read project
 * settings lazily from the project file and build client style sheets from theme files.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Microsoft.CSharp;
using Microsoft.VisualBasic;
using System.Web.UI;
using VelsaLia.Designer;
using System.Web.Compilation;
using Newtonsoft.Json;
using System.Web.Routing;
using System.Web;
using System.Web.Configuration;

namespace VelsaLia.Generator {
		public partial class ProjectBuilder : IDisposable { 

			/// <summary>
			/// Resolves one document element into a navigator. The path attribute is expanded by
			/// ReplaceXPathExpressions. A directory yields a folder listing, and a missing file
			/// yields an empty fileSystem element unless useLog is set. Null is returned when
			/// skipIfCached names a file whose .Cache.xml exists in ProjectPath. Side effects are
			/// keyed to DataAquarium.Project.xml and DataModel.xml and run only while their guard
			/// flags are still false.
			/// </summary>
			private XPathNavigator CreateDocumentNavigator(XPathNavigator navigator) {
				string path = navigator.GetAttribute("path", String.Empty);
				string usePath = ReplaceXPathExpressions(path);
				// These tests compare the path as written, before expression replacement, so a
				// path that only resolves to these names does not trigger them.
				bool prerequisiteCheck = BuildMode && path.Equals("DataAquarium.Project.xml", StringComparison.OrdinalIgnoreCase);
				bool refresh = BuildModeRefresh && path.Equals("DataAquarium.Project.xml", StringComparison.OrdinalIgnoreCase);
				bool dataModelsObjectDocument = BuildMode && BuildModeObjects != null && path.Equals("DataModel.xml", StringComparison.OrdinalIgnoreCase);
				// The flag is set before the check runs, so a check that throws is not retried on
				// later documents.
				if (prerequisiteCheck && !BuildModePrerequisitesChecked) {
					BuildModePrerequisitesChecked = true;
					if (BuildModeCheckReports || BuildModeCheckIIS) {
						UI.ProjectContext context = new UI.ProjectContext(true);
						context.VerifyPrerequisites(BuildModeTargetFramework, "None", null, BuildModeCheckReports);
					}
				}
				if (refresh && !BuildModeRefreshPerformed) {
					BuildModeRefreshPerformed = true;
					// The metadata file comes first in the list so that RemoveAt(0) can drop it
					// when metadata is not to be refreshed.
					List<string> filesToRefresh = new List<string>(new string[] { "DataAquarium.Metadata.xml", "DataModel.xml", "Controllers.Baseline.xml", "Controllers.Cache.xml", "Application.Baseline.xml", "Application.Cache.xml" });
					if (!BuildModeRefreshMetadata) {
						filesToRefresh.RemoveAt(0);
					}
					foreach (string file in filesToRefresh) {
						string filePath = Path.Combine(ProjectPath, file);
						if (File.Exists(filePath)) {
							File.Delete(filePath);
						}
					}
					// Each generated model is deleted with its companions. For Orders.model.xml
					// this removes Orders.xml beside it, then pages/Orders.html. If there is no
					// .html file, it removes pages/Orders.aspx together with Orders.aspx.cs, or
					// failing that Orders.aspx.vb. The pages folder sits next to the data models
					// folder.
					if (BuildMode && BuildModeObjects != null) {
						string dataModelsPath = UI.ProjectContext.GetDataModelsPath();
						string dataModelPagesPath = Path.Combine(Path.GetDirectoryName(dataModelsPath), "pages");
						if (Directory.Exists(dataModelsPath)) {
							foreach (string fileName in Directory.GetFiles(dataModelsPath, "*.model.xml")) {
								File.Delete(fileName);
								string name = Path.GetFileName(fileName);
								// Strips the ".model.xml" suffix, so "Orders.model.xml" gives
								// "Orders".
								name = name.Substring(0, name.Length - ".model.xml".Length);
								string filePath = Path.Combine(Path.GetDirectoryName(fileName), name + ".xml");
								if (File.Exists(filePath)) {
									File.Delete(filePath);
								}
								filePath = Path.Combine(dataModelPagesPath, name + ".html");
								if (File.Exists(filePath)) {
									File.Delete(filePath);
								}
								else {
									filePath = Path.Combine(dataModelPagesPath, name + ".aspx");
									if (File.Exists(filePath)) {
										File.Delete(filePath);
										filePath = Path.Combine(dataModelPagesPath, name + ".aspx.cs");
										if (File.Exists(filePath)) {
											File.Delete(filePath);
										}
										else {
											filePath = Path.Combine(dataModelPagesPath, name + ".aspx.vb");
											if (File.Exists(filePath)) {
												File.Delete(filePath);
											}
										}
									}
								}
							}
						}
					}
				}
				// When no full refresh ran, only the caches of outputs built from models are
				// cleared. Setting BuildModeRefreshPerformed keeps this from repeating for later
				// documents.
				if (!BuildModeRefreshPerformed) {
					List<string> filesToRefresh = new List<string>();
					if (BuildControllersFromModels) {
						filesToRefresh.Add("Controllers.Baseline.xml");
						filesToRefresh.Add("Controllers.Cache.xml");
					}
					if (BuildPagesFromModels) {
						filesToRefresh.Add("Application.Baseline.xml");
						filesToRefresh.Add("Application.Cache.xml");
					}
					if (filesToRefresh.Count > 0) {

						BuildModeRefreshPerformed = true;
						foreach (string file in filesToRefresh) {
							string filePath = Path.Combine(ProjectPath, file);
							if (File.Exists(filePath)) {
								File.Delete(filePath);
							}
						}
					}
				}
				// For skipIfCached="Controllers.xml" the test looks for Controllers.Cache.xml in
				// ProjectPath. When it exists, null is returned in place of a navigator.
				string skipIfCachedFileName = navigator.GetAttribute("skipIfCached", String.Empty);
				if (!String.IsNullOrEmpty(skipIfCachedFileName) && File.Exists(Path.Combine(ProjectPath, Path.GetFileNameWithoutExtension(ReplaceXPathExpressions(skipIfCachedFileName)) + ".Cache.xml"))) {
					return null;
				}
				bool useLog = navigator.GetAttribute("useLog", String.Empty) == "true";
				XPathNavigator rootNavigator = null;
				// depth limits folder recursion; without it the whole tree is listed. A
				// non-numeric depth makes Convert.ToInt32 throw.
				if (Directory.Exists(usePath)) {
					string depth = navigator.GetAttribute("depth", String.Empty);
					rootNavigator = CreateFileSystemNavigator(usePath, String.IsNullOrEmpty(depth) ? Int32.MaxValue : Convert.ToInt32(depth));
				}
				else {
					// Path.Combine leaves a rooted path unchanged, so only relative paths are
					// resolved against ProjectPath.
					usePath = Path.Combine(ProjectPath, usePath);
					if (!File.Exists(usePath) && !useLog) {
						// A missing plain file is read as an empty listing rather than an error.
						// With useLog the path is passed to XmlBuilder.Connect whether or not the
						// file exists.
						return new XPathDocument(new StringReader("<fileSystem/>")).CreateNavigator();
					}
					if (useLog) {
						rootNavigator = XmlBuilder.Connect(usePath).Navigator;
					}
					else if (File.Exists(usePath)) {
						rootNavigator = new XPathDocument(usePath).CreateNavigator();
					}
					// Model validation runs only when DataModel.xml is read for a document whose
					// skipIfCached is Controllers.xml, and only if the project file marks the data
					// model as required.
					if (skipIfCachedFileName == "Controllers.xml" &&  Path.GetFileName(usePath).Equals("DataModel.xml", StringComparison.CurrentCultureIgnoreCase) && DataModelRequired) {
						ValidateDataModels();
					}
				}
				// Builds .model.xml files for the tables in the DataModel.xml just opened. Table
				// names are collected as schema.table. When the document has at most one distinct
				// schema, the lookup names drop the prefix, so a requested "orders" matches table
				// "dbo.Orders".
				if (dataModelsObjectDocument) {
					List<string> schemas = new List<string>();
					List<string> tableNames = new List<string>();
					string dataModelPath = UI.ProjectContext.GetDataModelsPath();
					string projectProvider = Current.ReadVariable("$ProviderName");
					string dataModelDepth = Current.ReadVariable("$BLL_DiscoveryDepth");
					XPathNodeIterator tableIterator = rootNavigator.Select("/dataModel/table");
					while (tableIterator.MoveNext()) {
						string schema = tableIterator.Current.GetAttribute("schema", String.Empty);
						if (!String.IsNullOrEmpty(schema) && !schemas.Contains(schema)) {
							schemas.Add(schema);
						}
						string tableName = tableIterator.Current.GetAttribute("name", String.Empty);
						if (!String.IsNullOrEmpty(schema)) {
							tableName = schema + "." + tableName;
						}
						tableNames.Add(tableName);
					}
					List<string> uniqueTableNames = new List<string>();
					foreach (string name in tableNames) {
						string append = name;
						// Example: with only schema "dbo", "dbo.Orders" is also listed as
						// "Orders". With schemas "dbo" and "sales", both lists keep the prefix.
						if (schemas.Count <= 1) {
							int index = append.IndexOf(".");
							if (index >= 0) {
								append = append.Substring(index + 1);
							}
						}
						uniqueTableNames.Add(append);
					}
					List<string> fullTableNames = new List<string>();
					foreach (string name in tableNames) {
						fullTableNames.Add(name.ToLower());
					}
					List<string> uniqueFullTableNames = new List<string>();
					foreach (string name in uniqueTableNames) {
						uniqueFullTableNames.Add(name.ToLower());
					}
					SortedDictionary<string, string> objectNames = new SortedDictionary<string, string>();
					// An empty BuildModeObjects array keeps every table. Otherwise each requested
					// item is matched case-insensitively against the qualified and the unqualified
					// names, and Contains keeps duplicates out. A mapped name from
					// BuildModeObjectMap is recorded under the real table name for renaming after
					// the models are written.
					if (BuildModeObjects.Length > 0) {
						List<string> selectedTables = new List<string>();
						foreach (string item in BuildModeObjects) {
							int index = fullTableNames.IndexOf(item.ToLower());
							if (index >= 0) {
								selectedTables.Add(tableNames[index]);
								if (BuildModeObjectMap.TryGetValue(item, out string mappedTableName)) {
									objectNames[tableNames[index]] = mappedTableName;
								}
							}
							index = uniqueFullTableNames.IndexOf(item.ToLower());
							if (index >= 0 && !selectedTables.Contains(tableNames[index])) {
								selectedTables.Add(tableNames[index]);
								if (BuildModeObjectMap.TryGetValue(item, out string mappedTableName)) {
									objectNames[tableNames[index]] = mappedTableName;
								}
							}
						}
						// Whenever a site content table is found in the lowered names, it is added
						// to a non-empty selection even if it was not requested.
						int siteContentTableIndex = uniqueFullTableNames.IndexOf("sitecontent");
						if (siteContentTableIndex == -1) {
							siteContentTableIndex = uniqueFullTableNames.IndexOf("site_content");
						}
						if (siteContentTableIndex == -1) {
							siteContentTableIndex = uniqueFullTableNames.IndexOf("SITE_CONTENT");
						}
						if (siteContentTableIndex != -1 && !selectedTables.Contains(tableNames[siteContentTableIndex])) {
							selectedTables.Add(tableNames[siteContentTableIndex]);
						}
						tableNames = selectedTables;
					}
					// With several schemas, tables are ordered by the part after the schema, so
					// "sales.Orders" sorts before "dbo.Products".
					if (schemas.Count > 1) {
						tableNames.Sort(delegate (string x, string y) {
							int index = x.IndexOf(".");
							if (index != -1) {
								x = x.Substring(index + 1);
							}
							index = y.IndexOf(".");
							if (index != -1) {
								y = y.Substring(index + 1);
							}
							return x.CompareTo(y);
						});
					}
					// aliases maps the generated model name to the mapped name that the file is
					// renamed to once all models are written.
					SortedDictionary<string, string> aliases = new SortedDictionary<string, string>();
					int modelCounter = 0;
					List<string> utilizedFileNames = new List<string>();
					foreach (string tableName in tableNames) {
						// BuildModeObjectsRegex, when set, is matched against the qualified name
						// "schema.table".
						if (BuildModeObjectsRegex == null || BuildModeObjectsRegex.IsMatch(tableName)) {
							string name = tableName;
							int dotIndex = name.IndexOf(".");
							if (dotIndex >= 0) {
								name = name.Substring(dotIndex + 1);
							}
							name = UI.ProjectContext.ConvertName(name, true, Int32.MaxValue, null, "");
							// Converted names that collide get numbered files. A second "Orders"
							// becomes Orders1.model.xml and a third Orders2.model.xml, because
							// every chosen path is added to utilizedFileNames even when no file is
							// written.
							int uniqueCounter = 0;
							string filePath = Path.Combine(dataModelPath, name + ".model.xml");
							while (utilizedFileNames.Contains(filePath)) {
								filePath = Path.Combine(dataModelPath, name + (++uniqueCounter).ToString() + ".model.xml");
							}
							objectNames.TryGetValue(tableName, out string mappedTableName);
							// A model is written only when neither its own file nor its mapped
							// alias file exists, unless a refresh was requested; this keeps
							// existing models.
							if ((!(File.Exists(filePath)) && (String.IsNullOrEmpty(mappedTableName) || !File.Exists(Path.Combine(dataModelPath, mappedTableName + ".model.xml")))) || BuildModeRefresh) {
								Trace.WriteLine($"Building model \"{name}\" for \"{tableName}\"...");
								// The discovery depth comes from $BLL_DiscoveryDepth and defaults
								// to 3 when it is empty.
								string[] dataModels = UI.ProjectContext.BuildDataModels(projectProvider, new string[] { tableName }, String.IsNullOrEmpty(dataModelDepth) ? 3 : Convert.ToInt32(dataModelDepth), false);
								if (dataModels.Length > 0) {
									string dataModelText = dataModels[0];
									// An index attribute holding the count of models written so
									// far is inserted just before " modified=". For example, the
									// first model gets index="0" ahead of its modified attribute.
									// Text without " modified=" is written unchanged.
									int modifiedIndex = dataModelText.IndexOf(" modified=");
									if (modifiedIndex >= 0) {
										dataModelText = dataModelText.Substring(0, modifiedIndex) + $" index=\"{modelCounter}\"" + dataModelText.Substring(modifiedIndex);
									}
									File.WriteAllText(filePath, dataModelText, Encoding.UTF8);
									if (!String.IsNullOrEmpty(mappedTableName)) {
										// The alias key repeats the counter suffix used for the
										// file name, so it names the file actually written.
										aliases[uniqueCounter > 0 ? name + uniqueCounter : name] = mappedTableName;
									}
									++modelCounter;
								}
							}
							utilizedFileNames.Add(filePath);
						}
					}
					// Each mapped model is copied to its mapped name and the generated file
					// deleted; for example, Orders.model.xml becomes SalesOrders.model.xml.
					foreach (string objectName in aliases.Keys) {
						string fileName = Path.Combine(dataModelPath, objectName + ".model.xml");
						string alias = Path.Combine(dataModelPath, aliases[objectName] + ".model.xml");
						string text = File.ReadAllText(fileName);
						File.WriteAllText(alias, text);
						File.Delete(fileName);
					}
					// When only data models are wanted, the build is marked canceled under
					// _syncRoot after the files are written.
					if (BuildDataModelsOnly) {
						lock (_syncRoot) {
							_canceled = true;
						}
					}
				}
				return rootNavigator;
			}
			public string GetTableSelector(string schema, string table) {
				if (!String.IsNullOrEmpty(schema)) {
					return String.Format("@schema='{0}' and @name='{1}'", schema, table);
				}
				else {
					return String.Format("@name='{0}'", table);
				}
			}

			/// <summary>
			/// Loads each *.model.xml file in the data models folder into a DataModelFile keyed by
			/// its bare name. The extension is removed twice, so Orders.model.xml gives "Orders". A
			/// missing folder is created and an empty result returned. Files that fail to load or
			/// parse, including a bad modified date, are traced and skipped. Files whose root
			/// element is not dataModel are skipped silently. The count is stored in
			/// Current.DataModelCount.
			/// </summary>
			public Dictionary<string, UI.ProjectContext.DataModelFile> GetDataModels() {
				Dictionary<string, UI.ProjectContext.DataModelFile> result = new Dictionary<string, UI.ProjectContext.DataModelFile>();
				string path = UI.ProjectContext.GetDataModelsPath();
				if (!Directory.Exists(path)) {
					Directory.CreateDirectory(path);
					Current.DataModelCount = 0;
					return result;
				}
				foreach (string file in Directory.GetFiles(path)) {
					string fileName = Path.GetFileNameWithoutExtension(file);
					if (fileName.EndsWith(".model")) {
						try {
							XPathDocument document = new XPathDocument(file);
							XPathNavigator navigator = document.CreateNavigator();
							if (navigator.MoveToFirstChild() && navigator.LocalName == "dataModel") {
								UI.ProjectContext.DataModelFile DM = new UI.ProjectContext.DataModelFile();
								DM.Name = Path.GetFileNameWithoutExtension(fileName);
								DM.Path = file;
								DM.Schema = navigator.GetAttribute("baseSchema", "");
								DM.Table = navigator.GetAttribute("baseTable", "");
								DM.Modified = DateTime.Parse(navigator.GetAttribute("modified", ""));
								// References name parent tables as schema.table, with a leading
								// dot when the schema attribute is empty, as in ".Orders".
								foreach (XPathNavigator fkl in navigator.SelectDescendants("foreignKey", "urn:schemas-velsalia-com:data-model", false)) {
									DM.References.Add(fkl.GetAttribute("parentTableSchema", "") + "." + fkl.GetAttribute("parentTableName", ""));
								}
								result.Add(DM.Name, DM);
							}
						}
						catch (Exception ex) {
							Trace.WriteLine(String.Format("Exception '{0}' was raised while trying to open Data Model file '{1}'.", ex.Message, file));
						}
					}
				}
				Current.DataModelCount = result.Count;
				return result;
			}

			/// <summary>
			/// Checks every data model against the database metadata in DatabaseModel. A model
			/// whose base table is gone has its file deleted. Otherwise, unmatched foreign keys are
			/// removed first and then columns whose source is missing, and the file is saved only
			/// if something changed. An exception in one model is traced and the loop moves on to
			/// the next.
			/// </summary>
			public void ValidateDataModels() {
				Dictionary<string, UI.ProjectContext.DataModelFile> DMs = GetDataModels();
				if (String.IsNullOrEmpty(DatabaseModel)) {
					Trace.WriteLine("Database metadata not found.");
					return;
				}
				XPathDocument DBmodel = new XPathDocument(new StringReader(DatabaseModel));
				XPathNavigator DBnav = DBmodel.CreateNavigator();
				foreach (UI.ProjectContext.DataModelFile DM in DMs.Values) {
					Trace.WriteLine("Validating data model '" + DM.Name + "'.");
					try {
						XPathNavigator DBtableNav = DBnav.SelectSingleNode(String.Format("/dataModel/table[{0}]", GetTableSelector(DM.Schema, DM.Table)));
						if (DBtableNav == null) {
							Trace.WriteLine(String.Format("Table '{0}.{1}' for data model not found.", DM.Schema, DM.Table));
							File.Delete(DM.Path);
							continue;
						}
						XmlDocument document = new XmlDocument();
						document.Load(DM.Path);
						bool save = false;
						XPathNavigator documentNav = document.CreateNavigator();
						XmlNamespaceManager nm = new XmlNamespaceManager(documentNav.NameTable);
						nm.AddNamespace("dm", "urn:schemas-velsalia-com:data-model");
						// Steps down from the document root until the navigator sits on the
						// dataModel element, so the relative dm: selects below resolve.
						do {
						} while (documentNav.LocalName != "dataModel" && documentNav.MoveToFirstChild());
						XPathNodeIterator FKl = documentNav.Select("dm:foreignKeys/dm:foreignKey", nm);
						Dictionary<string, DMForeignKey> fks = new Dictionary<string, DMForeignKey>();
						foreach (XPathNavigator FK in FKl) {
							// Keys are indexed by id; a repeated id makes fks.Add throw, which
							// abandons this model through the catch below.
							DMForeignKey fk = new DMForeignKey();
							fk.Name = FK.GetAttribute("id", "");
							fk.BaseForeignKeyName = FK.GetAttribute("baseForeignKey", "");
							// Only root keys take the model's base table as their source. A
							// derived key gets its source from its base key's parent table in
							// ValidateDataModelForeignKey.
							if (String.IsNullOrEmpty(fk.BaseForeignKeyName)) {
								fk.SourceSchema = DM.Schema;
								fk.SourceTable = DM.Table;
							}
							fk.ParentTable = FK.GetAttribute("parentTableName", "");
							fk.ParentSchema = FK.GetAttribute("parentTableSchema", "");
							fk.Navigator = FK;
							fks.Add(fk.Name, fk);
						}
						// Links each derived key to its base key, forming trees that are validated
						// from their roots.
						foreach (DMForeignKey fk in fks.Values) {
							if (!String.IsNullOrEmpty(fk.BaseForeignKeyName) && fks.ContainsKey(fk.BaseForeignKeyName)) {
								DMForeignKey baseFK = fks[fk.BaseForeignKeyName];
								fk.BaseForeignKey = baseFK;
								baseFK.Children.Add(fk);
							}
						}
						// Validation starts at root keys and at keys whose base id is unknown;
						// children are reached through recursion, so each chain is handled once
						// from its root.
						foreach (DMForeignKey fk in fks.Values) {
							if ((String.IsNullOrEmpty(fk.BaseForeignKeyName) || fk.BaseForeignKey == null) && ValidateDataModelForeignKey(fk, fks, documentNav, DBnav, nm, false)) {
								save = true;
							}
						}
						XPathNodeIterator columnIterator = documentNav.Select("dm:columns/dm:column", nm);
						List<XPathNavigator> deletedColumns = new List<XPathNavigator>();
						foreach (XPathNavigator column in columnIterator) {
							string columnName = column.GetAttribute("name", "");
							string foreignKeyName = column.GetAttribute("foreignKey", "");
							string formula = "";
							XPathNavigator formulaNav = column.SelectSingleNode("dm:formula", nm);
							if (formulaNav != null) {
								formula = formulaNav.Value;
							}
							// A column is dropped in three cases: its foreign key is unknown or
							// deleted; it comes through a key but is absent from that key's parent
							// table; or it is a plain column with no formula that is absent from
							// the base table. Formula columns without a key are not checked.
							if (!String.IsNullOrEmpty(foreignKeyName)) {
								if (fks.ContainsKey(foreignKeyName) && !fks[foreignKeyName].Deleted) {
									DMForeignKey parentFK = fks[foreignKeyName];
									if (DBnav.SelectSingleNode(String.Format("/dataModel/table[{0}]/columns/column[@name='{1}']", GetTableSelector(parentFK.ParentSchema, parentFK.ParentTable), columnName), nm) == null) {
										Trace.WriteLine(String.Format("Column '{0}' from foreign key table '{1}.{2}' not found. Removing column from data model.", columnName, parentFK.ParentSchema, parentFK.ParentTable));
										deletedColumns.Add(column);
									}
								}
								else {
									Trace.WriteLine(String.Format("Foreign Key '{0}' of column '{1}' not found. Removing column from data model.", foreignKeyName, columnName));
									deletedColumns.Add(column);
								}
							}
							else if (String.IsNullOrEmpty(formula) && DBtableNav.SelectSingleNode(String.Format("columns/column[@name='{0}']", columnName), nm) == null) {
								Trace.WriteLine(String.Format("Column '{0}' not found in table '{1}.{2}'. Removing column from data model.", columnName, DM.Schema, DM.Table));
								deletedColumns.Add(column);
							}
						}
						// Columns are collected first and removed after the loop, so the iterator
						// is not walking nodes while they are deleted.
						if (deletedColumns.Count > 0) {
							save = true;
							foreach (XPathNavigator column in deletedColumns) {
								column.DeleteSelf();
							}
						}
						if (save) {
							document.Save(DM.Path);
						}
					}
					catch (Exception ex) {
						Trace.WriteLine("Exception validating data model '" + DM.Name + "': " + ex.Message);
					}
				}
			}

			/// <summary>
			/// Checks one foreign key and removes it, together with its columns, when the database
			/// has no match. It then recurses into child keys with the delete flag, so removing a
			/// base key removes every key derived from it. A key matches if the source table has a
			/// foreign key to the same parent with all the listed column pairs. Failing that, it is
			/// kept if both tables and every listed column still exist. Returns true if this key or
			/// any descendant was removed.
			/// </summary>
			private bool ValidateDataModelForeignKey(DMForeignKey fk, Dictionary<string, DMForeignKey> fks, XPathNavigator model, XPathNavigator databaseModel, XmlNamespaceManager nm, bool delete) {
				// A derived key whose base id is not among the model's keys is removed outright.
				if (!String.IsNullOrEmpty(fk.BaseForeignKeyName) && fk.BaseForeignKey == null) {
					delete = true;
				}
				if (!delete) {
					XPathNodeIterator columns = fk.Navigator.Select("dm:foreignKeyColumn", nm);
					string filter = "";
					string sourceTable = fk.SourceTable;
					string sourceSchema = fk.SourceSchema;
					// A derived key is looked up on its base key's parent table. For a base key
					// Orders to Customers, a child key is checked on Customers.
					if (fk.BaseForeignKey != null) {
						sourceTable = fk.BaseForeignKey.ParentTable;
						sourceSchema = fk.BaseForeignKey.ParentSchema;
					}
					// Each column pair adds a condition. CustomerID to ID adds " and
					// ./foreignKeyColumn[@columnName='CustomerID' and @parentColumnName='ID']".
					foreach (XPathNavigator columnNav in columns) {
						filter += String.Format(" and ./foreignKeyColumn[@columnName='{0}' and @parentColumnName='{1}']", columnNav.GetAttribute("columnName", ""), columnNav.GetAttribute("parentColumnName", ""));
					}
					if (databaseModel.SelectSingleNode(String.Format("/dataModel/table[{0}]/foreignKeys/foreignKey[@parentTableName='{1}' and @parentTableSchema='{2}' {3}]", GetTableSelector(sourceSchema, sourceTable), fk.ParentTable, fk.ParentSchema, filter)) == null) {
						XPathNavigator tableNavigator = databaseModel.SelectSingleNode(String.Format("/dataModel/table[{0}]", GetTableSelector(sourceSchema, sourceTable)));
						XPathNavigator parentTableNavigator = databaseModel.SelectSingleNode(String.Format("/dataModel/table[{0}]", GetTableSelector(fk.ParentSchema, fk.ParentTable)));
						if (tableNavigator == null || parentTableNavigator == null) {
							delete = true;
						}
						else {
							foreach (XPathNavigator columnNav in columns) {
								XPathNavigator tableColumnNavigator = tableNavigator.SelectSingleNode(String.Format("columns/column[@name='{0}']", columnNav.GetAttribute("columnName", String.Empty)));
								XPathNavigator parentTableColumnNavigator = parentTableNavigator.SelectSingleNode(String.Format("columns/column[@name='{0}']", columnNav.GetAttribute("parentColumnName", String.Empty)));
								if (tableColumnNavigator == null || parentTableColumnNavigator == null) {
									delete = true;
									break;
								}
							}
						}
					}
				}
				if (delete) {
					Trace.WriteLine(String.Format("Foreign Key to '{0}.{1}' has not been matched. Removing from data model.", fk.ParentSchema, fk.ParentTable));
					// Columns that use the key are removed. Columns that only alias through it
					// lose their aliasForeignKey and aliasColumnName attributes and stay. Clones
					// are collected so deletion happens after iteration.
					List<XPathNavigator> columns = new List<XPathNavigator>();
					XPathNodeIterator columnIterator = model.Select("dm:columns/dm:column", nm);
					while (columnIterator.MoveNext()) {
						if (columnIterator.Current.GetAttribute("foreignKey", String.Empty) == fk.Name) {
							columns.Add(columnIterator.Current.Clone());
						}
						else if (columnIterator.Current.GetAttribute("aliasForeignKey", String.Empty) == fk.Name) {
							XPathNavigator attNav = columnIterator.Current.SelectSingleNode("@aliasForeignKey", nm);
							if (attNav != null) {
								attNav.DeleteSelf();
							}
							attNav = columnIterator.Current.SelectSingleNode("@aliasColumnName", nm);
							if (attNav != null) {
								attNav.DeleteSelf();
							}
						}
					}
					foreach (XPathNavigator column in columns) {
						column.DeleteSelf();
					}
					fk.Deleted = true;
					fk.Navigator.DeleteSelf();
				}
				foreach (DMForeignKey fk2 in fk.Children) {
					if (ValidateDataModelForeignKey(fk2, fks, model, databaseModel, nm, delete)) {
						delete = true;
					}
				}
				return delete;
			}

			/// <summary>
			/// Lists a folder tree as XML: a fileSystem root carrying the path, nested folder
			/// elements up to depth levels, and file elements. Returns a navigator positioned on
			/// that root element.
			/// </summary>
			private XPathNavigator CreateFileSystemNavigator(string path, int depth) {
				StringBuilder buffer = new StringBuilder();
				XmlWriter writer = XmlWriter.Create(buffer);
				writer.WriteStartDocument();
				writer.WriteStartElement("fileSystem", String.Empty);
				writer.WriteAttributeString("path", path);
				if (Directory.Exists(path)) {
					EnumerateDirectoryFiles(path, depth, path, writer);
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Close();
				XPathDocument document = new XPathDocument(new StringReader(buffer.ToString()));
				return document.CreateNavigator().SelectSingleNode("*");
			}

			/// <summary>
			/// Writes the folder elements for path, recursing with depth minus one, then the file
			/// elements. Files are written at every level, so depth 1 lists subfolders with their
			/// own files but none of their subfolders. Folders named .svn or _svn, .scc files and
			/// names starting with "~" are left out. Paths are relative to basePath, and names are
			/// also given lowercased.
			/// </summary>
			private void EnumerateDirectoryFiles(string basePath, int depth, string path, XmlWriter writer) {
				if (depth > 0) {
					foreach (string directory in Directory.GetDirectories(path)) {
						DirectoryInfo directoryInfo = new DirectoryInfo(directory);
						if (!directoryInfo.Name.Equals(".svn", StringComparison.OrdinalIgnoreCase) && !directoryInfo.Name.Equals("_svn", StringComparison.OrdinalIgnoreCase)) {
							writer.WriteStartElement("folder");
							writer.WriteAttributeString("name", directoryInfo.Name);
							writer.WriteAttributeString("loweredName", directoryInfo.Name.ToLower());
							// The separator after basePath is skipped, whether basePath ends in one
							// or not. For example, "C:\p\App\Views" relative to "C:\p" becomes "App\Views".
							string subPath = directory.Substring(basePath.Length).TrimStart('\\', '/');
							writer.WriteAttributeString("path", subPath);
							EnumerateDirectoryFiles(basePath, depth - 1, directory, writer);
							writer.WriteEndElement();
						}
					}
				}
				foreach (string fileName in Directory.GetFiles(path, "*.*")) {
					string extension = Path.GetExtension(fileName);
					if (!extension.Equals(".scc", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(fileName).StartsWith("~")) {
						writer.WriteStartElement("file");
						string name = Path.GetFileName(fileName);
						writer.WriteAttributeString("name", name);
						writer.WriteAttributeString("loweredName", name.ToLower());
						// As for folders, the separator after basePath is skipped.
						string subPath = fileName.Substring(basePath.Length).TrimStart('\\', '/');
						writer.WriteAttributeString("path", subPath);
						writer.WriteAttributeString("extension", extension.ToLower());
						writer.WriteEndElement();
					}
				}
			}

			public static string ProjectName {
				get { return _projectName; }
				set { _projectName = value; }
			}

			/// <summary>
			/// Checked once against the project file's text for dataModel="required" anywhere in
			/// it. While the file is missing the value stays unset, so later calls check again, and
			/// false is returned in the meantime.
			/// </summary>
			public bool DataModelRequired {
				get {
					if (!_dataModelRequired.HasValue) {
						string projectFileName = Current.ProjectFileName();
						if (File.Exists(projectFileName)) {
							_dataModelRequired = Regex.IsMatch(File.ReadAllText(projectFileName), @"\bdataModel\b\s*=\s*""required""");
						}
					}
					return _dataModelRequired.GetValueOrDefault();
				}
			}

			/// <summary>
			/// Read lazily from the sourceControl attribute of the project element. It stays null,
			/// and is retried, while the file or element is missing. An absent attribute is cached
			/// as an empty string.
			/// </summary>
			public string SourceControl {
				get {
					if (_sourceControl == null) {
						string projectFileName = Current.ProjectFileName();
						if (File.Exists(projectFileName)) {
							XPathDocument document = new XPathDocument(projectFileName);
							XPathNavigator navigator = document.CreateNavigator();
							XmlNamespaceManager nm = new XmlNamespaceManager(navigator.NameTable);
							nm.AddNamespace("p", "urn:schemas-velsalia-com:data-aquarium-project");
							navigator = navigator.SelectSingleNode("p:project", nm);
							if (navigator != null) {
								_sourceControl = navigator.GetAttribute("sourceControl", "");
							}
						}
					}
					return _sourceControl;
				}
			}
			/// <summary>
			/// Read from project/namespace on first use. An empty value is re-read on every call
			/// and reported to the trace. The setter overrides whatever the file holds.
			/// </summary>
			public string ProjectNamespace {
				get {
					if (String.IsNullOrEmpty(_projectNamespace)) {
						string projectFilename = Current.ProjectFileName();
						if (File.Exists(projectFilename)) {
							XPathDocument document = new XPathDocument(projectFilename);
							XPathNavigator navigator = document.CreateNavigator();
							XmlNamespaceManager nm = new XmlNamespaceManager(navigator.NameTable);
							nm.AddNamespace("p", "urn:schemas-velsalia-com:data-aquarium-project");
							XPathNavigator namespaceNavigator = navigator.SelectSingleNode("p:project/p:namespace", nm);
							if (namespaceNavigator != null) {
								_projectNamespace = namespaceNavigator.Value;
							}
						}
					}
					if (String.IsNullOrEmpty(_projectNamespace)) {
						Trace.WriteLine("Error: Project Namespace not detected.");
					}
					return _projectNamespace;
				}
				set {
					_projectNamespace = value;
				}
			}

			/// <summary>
			/// Clears the shared variable and transform collections.
			/// </summary>
			void IDisposable.Dispose() {
				_variables.Clear();
				_transforms.Clear();
			}
			/// <summary>
			/// The Client folder lives in the parent folder of LibraryRoot, with Themes and Scripts
			/// inside it.
			/// </summary>
			public static string ClientFilesPath {
				get {
					return Path.Combine(Path.GetDirectoryName(LibraryRoot), "Client");
				}
			}
			public static string ClientThemesPath {
				get {
					return Path.Combine(ClientFilesPath, "Themes");
				}
			}
			public static string ClientScriptsPath {
				get {
					return Path.Combine(ClientFilesPath, "Scripts");
				}
			}
			/// <summary>
			/// Creates the client folders, then builds scripts and style sheets. Each step catches
			/// its own exceptions, so a failure in one does not stop the next. Errors during folder
			/// creation are discarded without a trace.
			/// </summary>
			public static void GenerateClientFiles() {
				try {
					if (!Directory.Exists(ClientFilesPath)) {
						Directory.CreateDirectory(ClientFilesPath);
					}
					if (!Directory.Exists(ClientThemesPath)) {
						Directory.CreateDirectory(ClientThemesPath);
					}
					if (!Directory.Exists(ClientScriptsPath)) {
						Directory.CreateDirectory(ClientScriptsPath);
					}
				} catch (Exception) {
				}
				try {
					GenerateClientJavaScript();
					
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.Message);
				}

				try {
					GenerateClientStyleSheets();
				}
				catch (Exception ex) {
					Trace.WriteLine(ex.Message);
				}
			}
			/// <summary>
			/// Processes every .css theme under LibraryRoot's _Client\Themes, then each one in
			/// ClientThemesPath, saving the results into _Client\Stylesheets. The static
			/// StyleSheetBuilder.Current holds the builder for the theme being processed and is set
			/// back to null after that theme is saved.
			/// </summary>
			private static void GenerateClientStyleSheets() {
				string target = Path.Combine(LibraryRoot, @"_Client\Stylesheets");
				if (!Directory.Exists(target)) {
					Directory.CreateDirectory(target);
				}
				string[] themeFiles = Directory.GetFiles(Path.Combine(LibraryRoot, @"_Client\Themes"), "*.css");
				foreach (string themeFile in themeFiles) {
					StyleSheetBuilder.Current = new StyleSheetBuilder(themeFile);
					ProcessStyleSheet(themeFile);
					StyleSheetBuilder.Current.SaveTheme(target);
					StyleSheetBuilder.Current = null;
				}
				themeFiles = Directory.GetFiles(ClientThemesPath, "*.css");
				foreach (string themeFile in themeFiles) {
					StyleSheetBuilder.Current = new StyleSheetBuilder(themeFile);
					ProcessStyleSheet(themeFile);
					StyleSheetBuilder.Current.SaveTheme(target);
					StyleSheetBuilder.Current = null;
				}
			}
		}
	}
