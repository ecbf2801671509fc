/*
 * Turns a SQL script's result set, or a list of XML field elements, into the XML definition of a
 * data controller. Column metadata comes either from the provider's schema table, read without
 * running the script, or from field attributes copied into a table with the same column names;
 * CreateDataModel turns both into one dataModel document with a single table.
 * CreateControllerFromDataModel passes that model through two XSLT stylesheets in turn, trims the
 * resulting commands, adds SQL or code business rules and returns the dataController element as
 * text. Failures are shown in a message box and reach the caller as null or an empty string. In
 * development mode the intermediate results are also written as files to the user's Personal
 * folder.
 */
using VelsaLia.Generator;
using VelsaLia.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace VelsaLia.Designer.Tools
{
    /// <summary>
    /// Holds only static methods and no state. The two GetControllerDefinition methods are the
    /// entry points to the controller pipeline, and GetResultSet stands apart, returning a
    /// column-only table for a script.
    /// </summary>
    public class ResultSetBuilder
    {
        /// <summary>
        /// Reads the result set's columns of the script, without running it, and checks them for
        /// duplicate column names. It returns null if the connection, the command or the
        /// duplicate check fails, after showing the error.
        /// </summary>
        public static DataTable GetResultSet(string connectionString, string providerName, string commandText)
        {
            // The provider name picks the DbProviderFactory, so any registered ADO.NET provider
            // can be used. An unknown name throws here, before the try, so the caller gets that
            // exception instead of a message box.
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;

            DataTable resultSet = null;
            try
            {
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = commandText;
                // SchemaOnly returns column information only, so the reader has no rows and Load
                // below yields an empty table whose columns mirror the result set.
                DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
                DataTable schemaTable = reader.GetSchemaTable();
                resultSet = new DataTable();
                resultSet.Load(reader);
                List<string> columnNames = new List<string>();
                List<string> duplicateColumnList = new List<string>();
                // Each schema row describes one result column. A name is added to the duplicate
                // list on every repeat, so a name that occurs three times is listed twice, e.g.
                // "duplicate columns Id, Id".
                foreach (DataRow row in schemaTable.Rows)
                {
                    string columnName = (string)row["ColumnName"];
                    if (columnNames.Contains(columnName))
                    {
                        duplicateColumnList.Add(columnName);
                    }
                    columnNames.Add(columnName);
                }
                if (duplicateColumnList.Count > 0)
                {
                    StringBuilder sb = new StringBuilder(@"The result set produced by the script contains duplicate ");
                    // The plural form follows the number of listed repeats, not the number of
                    // distinct names.
                    if (duplicateColumnList.Count > 1)
                    {
                        sb.Append(@"columns ");
                    }
                    else
                    {
                        sb.Append(@"column ");
                    }
                    // The flag puts a separator between names but none before the first.
                    bool first = true;
                    foreach (string item in duplicateColumnList)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            sb.Append(@", ");
                        }
                        sb.Append(item);
                    }
                    sb.Append(@". Change the script to eliminate duplicate columns in the output.");
                    // Thrown into this method's own catch, which clears the table, shows the text
                    // and lets the method return null.
                    throw new Exception(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                resultSet = null;
                System.Windows.Forms.MessageBox.Show(ex.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the connection opened above is closed
                // before the table or null is returned.
                connection.Close();
            }
            return resultSet;
        }

        /// <summary>
        /// Builds the controller definition for a SQL script: the script's schema is read and
        /// turned into a data model whose table takes tableName, or controllerName when tableName
        /// is empty, and that model is run through the XSLT pipeline. Returns an empty string when
        /// either step fails.
        /// </summary>
        public static string GetControllerDefinition(string connectionString, string providerName, string commandText, ScriptDefines defines, string tableName, string controllerName)
        {
            DataTable schemaTable = GetSchemaTable(connectionString, providerName, commandText);
            // GetSchemaTable has already shown its error when it returns null, so nothing more is
            // shown here.
            if (schemaTable == null)
            {
                return string.Empty;
            }
            try
            {
                XmlDocument dataModel = CreateDataModel(controllerName, tableName, schemaTable);
                return CreateControllerFromDataModel(commandText, defines, tableName, dataModel);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a controller from field elements instead of a database: the fields become a
        /// schema table shaped like a provider's, the model table is named after the controller, no
        /// command text is given and code business rules are added. Any exception, such as an
        /// invalid boolean or length attribute, is shown and an empty string returned.
        /// </summary>
        public static string GetControllerDefinitionFromFields(XPathNavigator fields, string controllerName)
        {
            try
            {
                // GetSchemaTableFromFields moves the navigator it is given, so the caller's
                // navigator is left on the field elements after this call.
                DataTable schemaTable = GetSchemaTableFromFields(controllerName, fields);
                if (schemaTable == null)
                {
                    return string.Empty;
                }
                XmlDocument dataModel = CreateDataModel(controllerName, string.Empty, schemaTable);
                // CodeBusinessRules with an empty script makes CreateControllerFromDataModel drop
                // the first command and every other command whose id is not command1, then add
                // four code rules.
                return CreateControllerFromDataModel(string.Empty, ScriptDefines.CodeBusinessRules, string.Empty, dataModel);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// BusinessObjects.xslt from the system root turns the data model into an intermediate
        /// document, which DataAquarium.xslt from the library root turns into a document holding
        /// commands and a dataController. Three navigator passes over that document then keep only
        /// command1, add business rules when defines asks for them, and return the dataController
        /// element's outer XML. In SQL mode commandText goes both into the kept command's text and
        /// into the getData rule.
        /// </summary>
        static string CreateControllerFromDataModel(string commandText, ScriptDefines defines, string tableName, XmlDocument dataModel)
        {
            // Debugging follows the project setting. One XsltSettings with script enabled is used
            // for both stylesheet loads.
            XslCompiledTransform businessObjectsTransform = new XslCompiledTransform(ProjectBuilder.Current.EnableDebugging);
            XsltArgumentList businessObjectsArgs;
            XsltSettings settings = new XsltSettings();
            settings.EnableScript = true;
            MemoryStream mem = new MemoryStream();
            string file = Path.Combine(ProjectContext.SystemRoot, "BusinessObjects.xslt");
            businessObjectsTransform.Load(file, settings, new XmlUrlResolver());
            businessObjectsArgs = new XsltArgumentList();
            businessObjectsArgs.AddParam(@"AllowBlobSupport", string.Empty, @"true");
            // Most parameters are read through TryReadVariable from a project variable name, with
            // a string such as "3" passed as its second argument.
            businessObjectsArgs.AddParam(@"DiscoveryDepth", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_DiscoveryDepth", @"3"));
            businessObjectsArgs.AddParam(@"LabelFormatExpression", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_LabelFormatExpression", @""));
            businessObjectsArgs.AddParam(@"FieldsToIgnore", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_FieldsToIgnore", @""));
            businessObjectsArgs.AddParam(@"FieldsToHide", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_FieldsToHide", @""));
            businessObjectsArgs.AddParam(@"CustomLabels", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_CustomLabels", @""));
            businessObjectsArgs.AddParam(@"FieldMap", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BLL_FieldMap", @""));
            // A fixed value of 1000 rather than a project variable.
            businessObjectsArgs.AddParam(@"MaxNumberOfDataFieldsInGridView", string.Empty, 1000);
            businessObjectsArgs.AddParam(@"DetectUnderscoreSeparatedSchema", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$DetectUnderscoreSeparatedSchema", @"false"));
            businessObjectsArgs.AddParam(@"AllowBlobUploadOnInsert", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$AllowBlobUploadOnInsert", @"false"));
            businessObjectsTransform.Transform(dataModel, businessObjectsArgs, mem);
            // Rewinds the output so the dump or the next reader starts at its first byte.
            mem.Position = 0;
            if (ProjectBuilder.DevelopmentMode)
            {
                File.WriteAllText(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"CotBusinessObjects.xml"), new StreamReader(mem).ReadToEnd());
                // The dump read the stream to its end, so it is rewound again before
                // XmlReader.Create sees it.
                mem.Position = 0;
            }
            // The first stage's output is streamed into the second transform without building a
            // document in between.
            XmlReader reader = XmlReader.Create(mem);
            MemoryStream mem2 = new MemoryStream();
            string dataAquariumFile = Path.Combine(ProjectBuilder.LibraryRoot, @"Data Aquarium", @"DataAquarium.xslt");
            XslCompiledTransform dataAquariumTransform = new XslCompiledTransform(ProjectBuilder.Current.EnableDebugging);
            XsltArgumentList dataAquariumArgs = new XsltArgumentList();
            dataAquariumTransform.Load(dataAquariumFile, settings, new XmlUrlResolver());
            dataAquariumArgs.AddParam(@"ReportsEnabled", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$ReportsEnabled", @"false"));
            dataAquariumArgs.AddParam(@"FactoryEnabled", string.Empty, @"true");
            dataAquariumArgs.AddParam(@"BatchEditEnabled", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$BatchEditEnabled", @"false"));
            dataAquariumArgs.AddParam(@"IsPremium", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$Ticket2", @"false"));
            dataAquariumArgs.AddParam(@"RelationshipExplorer", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$RelationshipExplorer", @"false"));
            dataAquariumArgs.AddParam(@"EnableTransactions", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$EnableTransactions", @"false"));
            dataAquariumArgs.AddParam(@"SearchOnStartInLookups", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$SearchOnStartInLookups", @"false"));
            dataAquariumArgs.AddParam(@"TargetFramework", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$TargetFramework", @"4.7.2"));
            dataAquariumArgs.AddParam(@"AzureFactory", string.Empty, @"false");
            dataAquariumArgs.AddParam(@"SharePointFactory", string.Empty, @"false");
            dataAquariumArgs.AddParam(@"ActionColumn", string.Empty, ProjectBuilder.Current.TryReadVariable(@"$ActionColumn", @"false"));
            dataAquariumTransform.Transform(reader, dataAquariumArgs, mem2);
            mem2.Position = 0;
            // The reader is closed only after the second transform has consumed it.
            reader.Close();
            if (ProjectBuilder.DevelopmentMode)
            {
                File.WriteAllText(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"CotDataAquarium.xml"), new StreamReader(mem2).ReadToEnd());
                mem2.Position = 0;
            }
            XmlDocument document = new XmlDocument();
            // Loaded into an editable XmlDocument because the passes below insert, replace and
            // delete nodes through its navigator.
            document.Load(mem2);
            mem2.Close();
            XPathNavigator n = document.CreateNavigator();
            // First pass: each MoveToChild steps to the first element child, so the loop walks
            // down the chain of first elements until it meets commands, edits it and breaks.
            while (n.MoveToChild(XPathNodeType.Element))
            {
                if (n.Name == @"commands")
                {
                    if (defines == ScriptDefines.SQLBusinessRules)
                    {
                        // Descends from commands to its first command element, the one that
                        // receives the script.
                        while (n.Name != @"command")
                        {
                            n.MoveToChild(XPathNodeType.Element);
                        }
                        // tableName is written only when given, while custom is set on this
                        // command in every SQL run.
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            n.CreateAttribute(string.Empty, @"tableName", string.Empty, tableName);
                        }
                        n.CreateAttribute(string.Empty, @"custom", string.Empty, @"true");
                        // Walks into the command's first element children. A text element found
                        // there has its content replaced by the script in a CDATA section, so
                        // markup characters in the script need no escaping.
                        while (n.MoveToChild(XPathNodeType.Element))
                        {
                            if (n.Name == @"text")
                            {
                                n.ReplaceSelf(string.Format(@"<text><![CDATA[{0}]]></text>", commandText));
                            }
                        }
                        // Climbs back to the command so the trimming loop below starts on it.
                        while (n.Name != @"command")
                        {
                            n.MoveToParent();
                        }
                    }
                    else
                    {
                        // For any defines other than SQLBusinessRules the first command is removed
                        // outright. DeleteSelf leaves the navigator on the parent commands
                        // element, so MoveToChild then lands on the first command that remains.
                        while (n.Name != @"command")
                        {
                            n.MoveToChild(XPathNodeType.Element);
                        }
                        n.DeleteSelf();
                        n.MoveToChild(XPathNodeType.Element);
                    }
                    // Keeps only commands with id command1. A kept command is stepped over with
                    // MoveToNext; a deleted one leaves the navigator on commands, and MoveToChild
                    // restarts at the first remaining command. E.g. with command1, command2 and
                    // command3: command1 is stepped over, command2 is deleted, the restart reaches
                    // command1 again and steps to command3, which is deleted; the next restart
                    // finds no sibling after command1, moves to commands and leaves the loop.
                    while (n.Name == @"command")
                    {
                        if (n.GetAttribute(@"id", string.Empty) == @"command1")
                        {
                            if (!n.MoveToNext())
                            {
                                n.MoveToParent();
                                break;
                            }
                            continue;
                        }
                        n.DeleteSelf();
                        if (!n.MoveToChild(XPathNodeType.Element))
                        {
                            break;
                        }
                    }
                    // Ends the first pass once commands has been handled.
                    break;
                }
            }
            // Second pass. It walks down the first element chain to dataController and adds the
            // business rules to it.
            n.MoveToRoot();
            while (n.MoveToChild(XPathNodeType.Element))
            {
                if (n.Name == @"dataController")
                {
                    // In SQL mode a businessRules element is appended as the last child of
                    // dataController and five Sql rules are appended to it in the order
                    // enableResultSet, getData, insert, update, delete. The MoveToNext calls below
                    // rely on that order to fill each rule's CDATA body.
                    if (defines == ScriptDefines.SQLBusinessRules)
                    {
                        n.AppendChild(@"<businessRules></businessRules>");
                        // AppendChild leaves the navigator on dataController, so it steps to the
                        // first child and then across element siblings to the new businessRules.
                        n.MoveToChild(XPathNodeType.Element);
                        while (n.Name != @"businessRules")
                        {
                            n.MoveToNext(XPathNodeType.Element);
                        }
                        n.AppendChild(@"<rule type=""Sql"" id=""enableResultSet"" commandName=""Select"" phase=""Before""></rule>");
                        n.AppendChild(@"<rule type=""Sql"" id=""getData"" commandName=""Select"" phase=""Before""></rule>");
                        n.AppendChild(@"<rule type=""Sql"" id=""insert"" commandName=""Insert"" phase=""Before""></rule>");
                        n.AppendChild(@"<rule type=""Sql"" id=""update"" commandName=""Update"" phase=""Before""></rule>");
                        n.AppendChild(@"<rule type=""Sql"" id=""delete"" commandName=""Delete"" phase=""Before""></rule>");
                        // businessRules is new, so its first element child is the enableResultSet
                        // rule.
                        while (n.Name != @"rule")
                        {
                            n.MoveToChild(XPathNodeType.Element);
                        }
                        // The writer inserts into the current rule; disposing it completes the
                        // content before the navigator moves on.
                        using (XmlWriter w = n.AppendChild())
                        {
                            // The {0} slot is filled with an empty string, so the body is the
                            // enable statement followed by two comment lines, with the cache
                            // setting left commented out.
                            w.WriteCData(string.Format("set @BusinessRules_EnableResultSet = 1{0}\n-- Enable caching of the result set. Duration is specified in seconds.\n-- set @BusinessRules_ResultSetCacheDuration = 30 ", string.Empty));
                        }
                        // Steps to the getData rule, which receives the script itself.
                        n.MoveToNext();
                        using (XmlWriter w = n.AppendChild())
                        {
                            w.WriteCData(commandText);
                        }
                        n.MoveToNext();
                        // The insert, update and delete bodies set PreventDefault and leave a
                        // comment line where the statement belongs.
                        using (XmlWriter w = n.AppendChild())
                        {
                            w.WriteCData(@"set @BusinessRules_PreventDefault = 1" + Environment.NewLine + @"-- implement insert here");
                        }
                        n.MoveToNext();
                        using (XmlWriter w = n.AppendChild())
                        {
                            w.WriteCData(@"set @BusinessRules_PreventDefault = 1" + Environment.NewLine + @"-- implement update here");
                        }
                        n.MoveToNext();
                        using (XmlWriter w = n.AppendChild())
                        {
                            w.WriteCData(@"set @BusinessRules_PreventDefault = 1" + Environment.NewLine + @"-- implement delete here");
                        }
                        // Stops the walk here; without it the loop would continue down into the
                        // new businessRules element.
                        break;
                    }
                    else if (defines == ScriptDefines.CodeBusinessRules)
                    {
                        // Code mode adds four empty Code rules. With no break, the walk then steps
                        // into businessRules and its first rule, which has no element child, so
                        // the loop ends there.
                        n.AppendChild(@"<businessRules></businessRules>");
                        n.MoveToChild(XPathNodeType.Element);
                        while (n.Name != @"businessRules")
                        {
                            n.MoveToNext(XPathNodeType.Element);
                        }
                        n.AppendChild(@"<rule id=""GetData"" commandName=""Select"" type=""Code"" phase=""Before"" />");
                        n.AppendChild(@"<rule id=""Insert"" commandName=""Insert"" type=""Code"" phase=""Before"" />");
                        n.AppendChild(@"<rule id=""Update"" commandName=""Update"" type=""Code"" phase=""Before"" />");
                        n.AppendChild(@"<rule id=""Delete"" commandName=""Delete"" type=""Code"" phase=""Before"" />");
                    }
                }
            }

            // Third pass: walks the first-element chain again from the root to dataController,
            // whose outer XML, with all the edits above, is the result.
            n.MoveToRoot();
            while (n.Name != @"dataController")
            {
                n.MoveToChild(XPathNodeType.Element);
            }
            string val = n.OuterXml;

            if (ProjectBuilder.DevelopmentMode)
            {
                File.WriteAllText(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"CotController.xml"), val);
            }
            return val;
        }

        /// <summary>
        /// Writes a dataModel document with one table in schema dbo, named tableName or
        /// controllerName when tableName is empty, plus a columns list and a primaryKey list. Each
        /// distinct column name in the schema rows becomes one column. At most one column, the
        /// first flagged as identity, is marked identity and listed as the only primary key column.
        /// </summary>
        static XmlDocument CreateDataModel(string controllerName, string tableName, DataTable schema)
        {
            XmlDocument dataModelDocument = new XmlDocument();
            XmlNode dataModel = dataModelDocument.CreateElement(@"dataModel");
            XmlAttribute quote = dataModelDocument.CreateAttribute(@"quote");
            quote.Value = @"""";
            dataModel.Attributes.Append(quote);
            XmlAttribute nameMaxLength = dataModelDocument.CreateAttribute(@"nameMaxLength");
            nameMaxLength.Value = @"128";
            dataModel.Attributes.Append(nameMaxLength);
            dataModelDocument.AppendChild(dataModel);
            XmlNode table = dataModelDocument.CreateElement(@"table");
            XmlAttribute schemaAttribute = dataModelDocument.CreateAttribute(@"schema");
            schemaAttribute.Value = @"dbo";
            table.Attributes.Append(schemaAttribute);
            XmlAttribute tableNameAttribute = dataModelDocument.CreateAttribute(@"name");
            tableNameAttribute.Value = string.IsNullOrEmpty(tableName)? controllerName : tableName;
            table.Attributes.Append(tableNameAttribute);
            dataModel.AppendChild(table);
            XmlNode columnsNode = dataModelDocument.CreateElement(@"columns");
            table.AppendChild(columnsNode);
            List<string> pkList = new List<string>();
            List<string> columnList = new List<string>();
            foreach (DataRow row in schema.Rows)
            {
                XmlNode column = dataModelDocument.CreateElement(@"column");
                string columnName = (string)row[@"ColumnName"];
                // The first row with a given name wins; later rows with that name add nothing, so
                // a column listed twice keeps the first row's attributes.
                if (!columnList.Contains(columnName))
                {
                    XmlAttribute nameAttribute = dataModelDocument.CreateAttribute(@"name");
                    nameAttribute.Value = columnName;
                    column.Attributes.Append(nameAttribute);
                    columnList.Add(columnName);
                    XmlAttribute dataType = dataModelDocument.CreateAttribute(@"dataType");
                    Type type = null;
                    // DataType holds a Type in a provider schema table but a type name string in
                    // the table built by GetSchemaTableFromFields; a string such as System.Int32
                    // is resolved with Type.GetType.
                    object dataTypeValue = row[@"DataType"];
                    if (dataTypeValue.GetType() == typeof(string))
                    {
                        type = Type.GetType((string)dataTypeValue);
                    }
                    else
                    {
                        type = (Type)dataTypeValue;
                    }
                    // Strips the System. namespace, e.g. System.Int32 becomes Int32 and
                    // System.Byte[] becomes Byte[].
                    dataType.Value = type.ToString().Replace(@"System.", "");
                    column.Attributes.Append(dataType);
                    // DataTypeName, IsIdentity, IsKey and IsRowID are read only when the schema
                    // table has them; a table built from fields has IsIdentity but none of the
                    // other three.
                    if (row.Table.Columns.Contains(@"DataTypeName"))
                    {
                        XmlAttribute dataTypeAttribute = dataModelDocument.CreateAttribute(@"type");
                        dataTypeAttribute.Value = (string)row[@"DataTypeName"];
                        column.Attributes.Append(dataTypeAttribute);
                    }
                    int columnSize = 0;
                    // Length is left out when the size is null or the type is DateTime; e.g. a
                    // size of 50 gives length="50". In those cases columnSize stays 0, so only
                    // IsLong can make the column onDemand below.
                    if (row[@"ColumnSize"] != DBNull.Value && type != typeof(DateTime))
                    {
                        columnSize = Convert.ToInt32(row[@"ColumnSize"]);
                        XmlAttribute lengthAttribute = dataModelDocument.CreateAttribute(@"length");
                        lengthAttribute.Value = Convert.ToString(columnSize);
                        column.Attributes.Append(lengthAttribute);
                    }
                    XmlAttribute identity = dataModelDocument.CreateAttribute(@"identity");

                    bool isIdentity = false;
                    object isIdentityValue = DBNull.Value;
                    if (row.Table.Columns.Contains(@"IsIdentity"))
                    {
                        isIdentityValue = row[@"IsIdentity"];
                    }
                    object isKeyValue = DBNull.Value;
                    if (row.Table.Columns.Contains(@"IsKey"))
                    {
                        isKeyValue = row[@"IsKey"];
                    }
                    object isRowIDValue = DBNull.Value;
                    if (row.Table.Columns.Contains(@"IsRowID"))
                    {
                        isRowIDValue = row[@"IsRowID"];
                    }
                    // The first of IsIdentity, IsKey and IsRowID that is not null decides, so a
                    // column with IsIdentity false and IsKey true is not taken as identity.
                    if (isIdentityValue != DBNull.Value)
                    {
                        isIdentity = (bool)isIdentityValue;
                    }
                    else if (isKeyValue != DBNull.Value)
                    {
                        isIdentity = (bool)isKeyValue;
                    }
                    else if (isRowIDValue != DBNull.Value)
                    {
                        isIdentity = (bool)isRowIDValue;
                    }

                    // Only the first identity column is marked and listed; a second key column of
                    // a composite key gets neither.
                    if (isIdentity && pkList.Count == 0)
                    {
                        identity.Value = @"true";
                        column.Attributes.Append(identity);
                        pkList.Add((string)row[@"ColumnName"]);
                    }
                    // Both flags are written only in one form: allowNulls when it is false,
                    // readOnly when it is true.
                    XmlAttribute allowNulls = dataModelDocument.CreateAttribute(@"allowNulls");
                    if (!(bool)row[@"AllowDBNull"])
                    {
                        allowNulls.Value = @"false";
                        column.Attributes.Append(allowNulls);
                    }
                    XmlAttribute isReadOnly = dataModelDocument.CreateAttribute(@"readOnly");
                    if ((bool)row[@"IsReadOnly"])
                    {
                        isReadOnly.Value = @"true";
                        column.Attributes.Append(isReadOnly);
                    }
                    bool isBlob = (bool)row[@"IsLong"];
                    // Long values and sizes above 4000 are marked onDemand, e.g. a size of 8000
                    // sets it even when IsLong is false.
                    if (isBlob || columnSize > 4000)
                    {
                        XmlAttribute onDemand = dataModelDocument.CreateAttribute(@"onDemand");
                        onDemand.Value = @"true";
                        column.Attributes.Append(onDemand);
                    }
                    // A long byte[] column is left out of columns when no table name is given, as
                    // on the fields path or for a script with an empty tableName; with a table
                    // name every column is kept.
                    if (!isBlob || type != typeof(byte[]) || !string.IsNullOrEmpty(tableName))
                    {
                        columnsNode.AppendChild(column);
                    }
                }
            }
            // The primaryKey element is always written, and it stays empty when no identity column
            // was found.
            XmlNode primaryKey = dataModelDocument.CreateElement(@"primaryKey");
            table.AppendChild(primaryKey);
            foreach (string c in pkList)
            {
                XmlNode pkColumn = dataModelDocument.CreateElement(@"primaryKeyColumn");
                XmlAttribute nameAttribute = dataModelDocument.CreateAttribute(@"columnName");
                nameAttribute.Value = c;
                pkColumn.Attributes.Append(nameAttribute);
                primaryKey.AppendChild(pkColumn);
            }
            if (ProjectBuilder.DevelopmentMode)
            {
                File.WriteAllText(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"CotDataModel.xml"), dataModelDocument.OuterXml);
            }
            return dataModelDocument;
        }

        /// <summary>
        /// Reads the script's schema table for GetControllerDefinition. Returns null when opening,
        /// running or reading fails, after showing the error.
        /// </summary>
        static DataTable GetSchemaTable(string connectionString, string providerName, string commandText)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;

            DataTable schemaTable = null;
            try
            {
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = commandText;
                // Key information makes every provider fill the nullability and key columns
                // that CreateDataModel reads; the script itself is not run.
                DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
                schemaTable = reader.GetSchemaTable();
                if (ProjectBuilder.DevelopmentMode)
                {
                    schemaTable.WriteXml(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"CotResultSetSchema.xml"));
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, @"ResultSet Builder Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The connection is closed outside a finally block. It is reached after the catch, which
            // also takes a failure of the dump; the table read before it is then still returned.
            connection.Close();
            return schemaTable;
        }

        /// <summary>
        /// Builds a schema table with the column names a provider's schema table uses, so
        /// CreateDataModel reads it the same way. Each consecutive field element becomes one row,
        /// and the walk stops at the first sibling not named field or when no sibling is left.
        /// </summary>
        static DataTable GetSchemaTableFromFields(string controllerName, XPathNavigator fields)
        {
            DataTable schemaTable = new DataTable("SchemaTable");
            schemaTable.Columns.Add("ColumnName", typeof(string));
            schemaTable.Columns.Add("ColumnSize", typeof(int));
            schemaTable.Columns.Add("DataType", typeof(string));
            schemaTable.Columns.Add("AllowDBNull", typeof(bool));
            schemaTable.Columns.Add("IsIdentity", typeof(bool));
            schemaTable.Columns.Add("IsLong", typeof(bool));
            schemaTable.Columns.Add("IsReadOnly", typeof(bool));
            fields.MoveToChild(XPathNodeType.Element);

            // When the move above fails, the navigator stays on the node it was given, so the loop
            // runs only if that node is itself named field; otherwise the table comes back empty.
            while (fields.LocalName == @"field")
            {
                DataRow row = schemaTable.NewRow();
                row[@"ColumnName"] = fields.GetAttribute(@"name", string.Empty);
                string length = fields.GetAttribute(@"length", string.Empty);
                // Without a length the size stays DBNull, which makes CreateDataModel write no
                // length.
                if (!string.IsNullOrEmpty(length))
                {
                    row[@"ColumnSize"] = Convert.ToInt32(length);
                }
                // Stored as the full type name, e.g. type int gives System.Int32, which
                // CreateDataModel turns back into a Type.
                row[@"DataType"] = GetType(fields.GetAttribute(@"type", string.Empty)).ToString();
                string allowNulls = fields.GetAttribute(@"allowNulls", string.Empty);
                // A missing allowNulls means nullable, and missing isPrimaryKey, onDemand and
                // readOnly mean false. Present values go through Convert.ToBoolean, which accepts
                // true or false in any letter case and throws on anything else.
                if (string.IsNullOrEmpty(allowNulls))
                {
                    row[@"AllowDBNull"] = true;
                }
                else
                {
                    row[@"AllowDBNull"] = Convert.ToBoolean(allowNulls);
                }
                // isPrimaryKey fills IsIdentity, the first flag CreateDataModel checks when
                // choosing the key column.
                string isPrimaryKey = fields.GetAttribute(@"isPrimaryKey", string.Empty);
                if (string.IsNullOrEmpty(isPrimaryKey))
                {
                    row[@"IsIdentity"] = false;
                }
                else
                {
                    row[@"IsIdentity"] = Convert.ToBoolean(isPrimaryKey);
                }
                string onDemand = fields.GetAttribute(@"onDemand", string.Empty);
                if (string.IsNullOrEmpty(onDemand))
                {
                    row[@"IsLong"] = false;
                }
                else
                {
                    row[@"IsLong"] = Convert.ToBoolean(onDemand);
                }
                string readOnly = fields.GetAttribute(@"readOnly", string.Empty);
                if (string.IsNullOrEmpty(readOnly))
                {
                    row[@"IsReadOnly"] = false;
                }
                else
                {
                    row[@"IsReadOnly"] = Convert.ToBoolean(readOnly);
                }
                schemaTable.Rows.Add(row);
                // MoveToNext moves to any kind of sibling, not only elements, and the loop
                // condition stops at the first one not named field.
                if (!fields.MoveToNext())
                {
                    break;
                }
            }
            return schemaTable;
        }

        /// <summary>
        /// Maps a field's type name, compared in lower case, to a CLR type; e.g. Int32 and int both
        /// give int. Any name not listed, including string, guid, or the empty value returned for a
        /// missing type attribute, gives string.
        /// </summary>
        static Type GetType(string typeName)
        {
            switch (typeName.ToLower())
            {
                case "bool":
                case "boolean":
                    return typeof(bool);
                case "byte":
                    return typeof(byte);
                case "char":
                    return typeof(char);
                case "datetime":
                    return typeof(DateTime);
                case "datetimeoffset":
                    return typeof(DateTimeOffset);
                case "decimal":
                    return typeof(decimal);
                case "double":
                    return typeof(double);
                case "float":
                    return typeof(float);
                case "int16":
                case "short":
                    return typeof(short);
                case "int32":
                case "int":
                    return typeof(int);
                case "long":
                case "int64":
                    return typeof(long);
                case "object":
                    return typeof(object);
                case "sbyte":
                    return typeof(sbyte);
                case "timespan":
                    return typeof(TimeSpan);
                case "uint16":
                case "ushort":
                    return typeof(ushort);
                case "uint":
                case "uint32":
                    return typeof(uint);
                case "uint64":
                case "ulong":
                    return typeof(ulong);
                default:
                    return typeof(string);
            }
        }
    }
}
