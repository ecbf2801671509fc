/*
 * Serves data-controller requests over XML documents through XPathConnection instead of a SQL
 * connection. Each controller's definition is read from an XML file under the designer project's
 * library folder and cached. It is then turned into a field list and a DataTable schema. Commands
 * come from CreateConnection/CreateCommand and are shaped by ConfigureCommand, which turns page
 * filters, primary keys and changed values into XPath selects and variables on an XPathCommand.
 * ExecuteCustomCommand and ExecuteIntegrityChecks reuse that configuration, then overwrite the
 * yield, select or variables for bulk operations. Execute and ExecuteCustomCommand call
 * XmlBuilder.Persist(true) after the write.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using VelsaLia.Data;
using System.Xml.XPath;
using System.Text;
using System.Web;
using System.IO;
using System.Xml;
using System.Web.Caching;
using VelsaLia.Generator;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using VelsaLia.Helpers;
using VelsaLia.UI;
using Microsoft.Win32;
using System.Net.Mail;
using System.Configuration;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.Services;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.ServiceProcess;
using Ionic.Zip;
using System.Web.Profile;

namespace VelsaLia.Designer {
    public class DesignerController : Controller, IDataController {

        /// <summary>
        /// Set by CreateConfiguration, either from HttpRuntime.Cache or from the controller file.
        /// Configuration only reads it, so ConfigureCommand and ExecuteIntegrityChecks depend on
        /// that call having run first.
        /// </summary>
        ControllerConfiguration _configuration;

        public ControllerConfiguration Configuration {
            get { return _configuration; }
        }

        /// <summary>
        /// Holds a throwaway SqlCommand that collects filter parameters in ConfigureCommand.
        /// DoReplaceParameter reads its Parameters while the Regex.Replace callback runs, so it
        /// must be set before that replace and is disposed right after it.
        /// </summary>
        DbCommand _tempCommand;

        /// <summary>
        /// Filled in CreateConfiguration in the order of the controller's field elements. _schema
        /// gets one column per field, typed through Controller.TypeMap. Both are handed to every
        /// XPathCommand that ConfigureCommand prepares.
        /// </summary>
        List<DataField> _fields;
        DataTable _schema;
        public DesignerController() {
            _fields = new List<DataField>();
            _schema = new DataTable("schema");
        }

        /// <summary>
        /// Runs one XPath operation whose yield the caller picks and returns the count from
        /// ExecuteNonQuery. DeleteAll and the default path first run ConfigureCommand as an Update,
        /// so the command gets namespaces, fields and key predicates, and then replace parts of it.
        /// NodeSet skips configuration entirely.
        /// </summary>
        public int ExecuteCustomCommand(ActionArgs args, string parameters, XPathOperationYield yield) {
            int result;
            SelectView(args.Controller, args.View);
            using (DbConnection cnn = CreateConnection()) {
                DbCommand cmd = CreateCommand(cnn);
                XPathCommand xpath = (XPathCommand)cmd;
                // For DeleteAll, the key variables that ConfigureCommand bound are cleared and the
                // caller's expression replaces the select. Only variables named in that expression
                // are bound below.
                if (yield == XPathOperationYield.DeleteAll) {
                    ConfigureCommand(cmd, null, CommandConfigurationType.Update, args.Values);
                    xpath.Yield = XPathOperationYield.DeleteAll;
                    xpath.NamespaceManager.Variables.Clear();
                    xpath.Select = parameters;
                    // Each $name in the expression is bound to the first entry of args.Values with
                    // exactly that name. A repeated $name is bound once, and a name with no
                    // matching value stays unbound. For example, c:field[@name=$FieldName] binds
                    // FieldName from the value named FieldName.
                    for (var match = Regex.Match(parameters, @"\$(\w+)", RegexOptions.Compiled); match.Success; match = match.NextMatch()) {
                        foreach (FieldValue v in args.Values) {
                            if (v.Name == match.Groups[1].Value) {
                                if (!(xpath.NamespaceManager.Variables.ContainsKey(v.Name))) {
                                    xpath.NamespaceManager.AddVariable(v.Name, v.Value);
                                }
                                break;
                            }
                        }
                    }
                }
                else if (yield == XPathOperationYield.NodeSet) {
                    xpath.Yield = yield;
                    // The command argument is placed unescaped inside a nodeSet element, so its
                    // text becomes markup of the template.
                    xpath.InstanceTemplate = string.Format("<nodeSet>{0}</nodeSet>", args.CommandArgument);
                }
                else {
                    ConfigureCommand(cmd, null, CommandConfigurationType.Update, args.Values);
                    xpath.Yield = yield;
                }
                result = cmd.ExecuteNonQuery();
            }
            // Persist runs only after the command has executed and the connection is disposed.
            XmlBuilder.Persist(true);
            return result;
        }

        /// <summary>
        /// A change is saved when its action is done; a team's project also records it in the
        /// user's sync log.
        /// </summary>
        public override ActionResult Execute(string controller, string view, ActionArgs args) {
            ActionResult result = base.Execute(controller, view, args);
            XmlBuilder.Persist(true);
            return result;
        }

        /// <summary>
        /// Looks the controller up in HttpRuntime.Cache under DataController_ plus its name. A
        /// cache read that throws is ignored and treated like a miss. On a miss the XML file is
        /// loaded and cached with a CacheDependency on that file, so editing the file evicts the
        /// entry; a missing file throws. Fields are parsed on every call, whether the configuration
        /// came from cache or disk.
        /// </summary>
        protected override ControllerConfiguration CreateConfiguration(string controller) {
            try {
                _configuration = (ControllerConfiguration)HttpRuntime.Cache["DataController_" + controller];
            }
            catch (Exception) {
            }
            if (_configuration == null) {
                string file = Path.Combine(ProjectBuilder.LibraryRoot, String.Format(@"Designers\{0}\Controllers\{1}.xml", ProjectBuilder.DesignerProjectId, controller));
                if (!File.Exists(file)) {
                    throw new Exception(String.Format("Controller '{0}' does not exist.", controller));
                }
                _configuration = new ControllerConfiguration(file);
                HttpRuntime.Cache.Insert("DataController_" + controller, _configuration, new CacheDependency(file));
            }
            XPathNodeIterator fieldIterator = _configuration.Navigator.Select("/c:dataController/c:fields/c:field", _configuration.Resolver);
            while (fieldIterator.MoveNext()) {
                DataField field = new DataField(fieldIterator.Current, _configuration.Resolver);
                _fields.Add(field);
                // Each field's Type must be a key in Controller.TypeMap. Field names must be
                // distinct, since DataTable.Columns.Add rejects a duplicate column name.
                _schema.Columns.Add(field.Name, Controller.TypeMap[field.Type]);
            }
            return _configuration;
        }

        protected override DbConnection CreateConnection() {
            return new XPathConnection(this);
        }

        protected override bool YieldsSingleRow(DbCommand command) {
            return false;
        }

        void AddPrimaryKeyFilterToXPathExpression(XPathCommand cmd, StringBuilder select, ref bool first, DataField field, FieldValue v, bool useOldValue) {
            if (field.IsPrimaryKey) {
                string parameterName = "v" + cmd.NamespaceManager.Variables.Count.ToString();
                cmd.NamespaceManager.AddVariable(parameterName, useOldValue ? v.OldValue : v.Value);
                if (first)
                    first = false;
                else
                    select.Append(" and ");
                string xpath = field.SelectExpression();
                // Nullable keys, and keys reached through the parent:: axis, also match when the
                // node is absent. They give (not(@x) or @x=$v0) instead of a plain equality.
                if (field.AllowNulls || Regex.IsMatch(xpath, "parent::", RegexOptions.Compiled)) {
                    select.AppendFormat("(not({0}) or {0}=${1})", field.SelectExpression(), parameterName);
                }
                else {
                    select.AppendFormat("{0}=${1}", field.SelectExpression(), parameterName);
                }
            }
        }

        /// <summary>
        /// Fills an XPathCommand from a page, a configuration type and field values. It copies the
        /// schema, fields and root namespaces, translates the page filter and sets the yield. For
        /// writes it builds the row select from primary keys. It always returns true.
        /// </summary>
        protected override bool ConfigureCommand(DbCommand command, ViewPage page, CommandConfigurationType commandConfiguration, FieldValue[] values) {
            if (page == null) {
                page = new ViewPage();
            }
            // Runs before page.Fields and page.FindField are used below, including for a page
            // created here when none was passed.
            PopulatePageFields(page);

            XPathCommand cmd = (XPathCommand)command;
            cmd.Page = page;
            cmd.Configuration = commandConfiguration;
            cmd.Schema = _schema;
            cmd.Fields = _fields;
            cmd.ControllerName = ControllerName;

            // Each non-empty prefix declared on the configuration's root element is added with its
            // URI when the manager's LookupPrefix call for it returns nothing. This lets prefixed
            // names in field expressions resolve.
            IDictionary<string, string> namespaces = Configuration.Navigator.SelectSingleNode("/*").GetNamespacesInScope(XmlNamespaceScope.Local);
            foreach (string ns in namespaces.Keys) { // ensure proper prefixed
                if (!String.IsNullOrEmpty(ns) && String.IsNullOrEmpty(cmd.NamespaceManager.LookupPrefix(ns))) {
                    cmd.NamespaceManager.AddNamespace(ns, namespaces[ns]);
                }
            }

            // AppendFilterExpressionsToWhere renders the filter into buffer, with page field names
            // keyed in lower case and values as parameters on _tempCommand. The word where and
            // line breaks are then removed, and each p followed by digits is swapped for the
            // matching parameter's literal.
            if (page.Filter != null && page.Filter.Length > 0) {
                StringBuilder buffer = new StringBuilder();
                SelectClauseDictionary dictionary = new SelectClauseDictionary();
                foreach (DataField field in page.Fields) {
                    dictionary.Add(field.Name.ToLower(), field.Name);
                }
                _tempCommand = new System.Data.SqlClient.SqlCommand();
                AppendFilterExpressionsToWhere(buffer, page, _tempCommand, dictionary, null);
                cmd.Filter = Regex.Replace(Regex.Replace(buffer.ToString(), @"(where|\r\n)", String.Empty, RegexOptions.Compiled), @"p\d+", DoReplaceParameter, RegexOptions.Compiled);
                _tempCommand.Dispose();
            }

            // Only Delete, Update and Insert set a yield here; other configuration types leave the
            // command's yield as it was.
            switch (commandConfiguration) {
                case CommandConfigurationType.Delete:
                    cmd.Yield = XPathOperationYield.Delete;
                    break;
                case CommandConfigurationType.Update:
                    cmd.Yield = XPathOperationYield.Update;
                    break;
                case CommandConfigurationType.Insert:
                    cmd.Yield = XPathOperationYield.Insert;
                    break;
            }

            switch (commandConfiguration) {
                case CommandConfigurationType.Insert:
                case CommandConfigurationType.Update:
                case CommandConfigurationType.Delete:

                    // For an insert, the command's select becomes the parent node to add under.
                    // SelectExisting becomes the row select with predicates on the new key values,
                    // so it selects rows that already carry those keys. The $names in ParentSelect
                    // are bound first, so key variables added afterwards take the next v numbers.
                    if (commandConfiguration == CommandConfigurationType.Insert) {
                        StringBuilder filter = new StringBuilder(cmd.Select);
                        filter.Append("[");
                        cmd.Select = cmd.ParentSelect;
                        for (var match = Regex.Match(cmd.ParentSelect, @"\$(\w+)", RegexOptions.Compiled); match.Success; match = match.NextMatch()) {
                            foreach (FieldValue v in values) {
                                if (v.Name == match.Groups[1].Value) {
                                    if (!(cmd.NamespaceManager.Variables.ContainsKey(v.Name))) {
                                        cmd.NamespaceManager.AddVariable(v.Name, v.Value);
                                    }
                                    break;
                                }
                            }
                        }
                        bool first = true;

                        foreach (FieldValue v in values) {
                            DataField field = page.FindField(v.Name);
                            if (field != null) {
                                AddPrimaryKeyFilterToXPathExpression(cmd, filter, ref first, field, v, false);
                                // Primary keys are always added to the command's values, and other
                                // fields only when Modified. Each is paired with the field's
                                // select expression.
                                if (field.IsPrimaryKey || v.Modified) {
                                    cmd.Values.Add(new XPathFieldValue(v, field.SelectExpression()));
                                }
                            }
                        }
                        filter.Append("]");
                        cmd.SelectExisting = filter.ToString();
                    }
                    else {
                        // For update and delete, the row is found by its old key values, so a row
                        // whose key is being changed can still be located.
                        StringBuilder filter = new StringBuilder(cmd.Select);
                        filter.Append("[");
                        bool first = true;
                        bool changedKeys = false;
                        foreach (FieldValue v in values) {
                            DataField field = page.FindField(v.Name);
                            if (field != null) {
                                AddPrimaryKeyFilterToXPathExpression(cmd, filter, ref first, field, v, true);
                                if (field.IsPrimaryKey || v.Modified) {
                                    cmd.Values.Add(new XPathFieldValue(v, field.SelectExpression()));
                                }
                                if (field.IsPrimaryKey && v.Modified)
                                    changedKeys = true;
                            }
                        }
                        if (changedKeys) {
                            first = true;
                            filter.Append(" and not(parent::*/*[");
                            foreach (FieldValue v in values) {
                                DataField field = page.FindField(v.Name);
                                if (field != null) {
                                    AddPrimaryKeyFilterToXPathExpression(cmd, filter, ref first, field, v, false);
                                }
                            }
                            filter.Append("])");
                        }
                        filter.Append("]");
                        cmd.Select = filter.ToString();
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Turns one parameter token into a literal using _tempCommand. String types are
        /// single-quoted with embedded quotes doubled, so it's becomes 'it''s'. Date types are
        /// wrapped in # around the short date pattern. Anything else uses ToString() unquoted, so 5
        /// stays 5. A token with no parameter of that name makes the collection lookup throw.
        /// </summary>
        private string DoReplaceParameter(Match m) {
            DbParameter p = _tempCommand.Parameters[m.Value];
            switch (p.DbType) {
                case DbType.AnsiString:
                case DbType.String:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                    return String.Format("'{0}'", p.Value.ToString().Replace("'", "''"));
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    return String.Format("#{0:d}#", p.Value);
                default:
                    return p.Value.ToString();
            }
        }

        /// <summary>
        /// Runs every integrity action, across all commands of the controller, whose
        /// whenCommandName equals the incoming command name. Each runs on its own connection, and
        /// actions for other commands are skipped. No result is returned and nothing is persisted
        /// here.
        /// </summary>
        internal void ExecuteIntegrityChecks(ActionArgs args) {
            SelectView(args.Controller, args.View);
            XPathNodeIterator actions = Configuration.Navigator.Select("/c:dataController/c:commands/c:command/c:integrity/c:action", Configuration.Resolver);
            while (actions.MoveNext()) {
                string commandName = actions.Current.GetAttribute("whenCommandName", String.Empty);
                string yield = actions.Current.GetAttribute("execute", String.Empty);
                string select = actions.Current.GetAttribute("select", String.Empty);
                if (args.CommandName == commandName) {
                    using (DbConnection cnn = CreateConnection()) {
                        DbCommand cmd = CreateCommand(cnn);
                        XPathCommand xpath = (XPathCommand)cmd;
                        // For execute="DeleteAll", the action's select attribute replaces the
                        // configured select, and its $names are bound from args.Values the same
                        // way ExecuteCustomCommand binds them.
                        if (yield == "DeleteAll") {
                            ConfigureCommand(cmd, null, CommandConfigurationType.Update, args.Values);
                            xpath.Yield = XPathOperationYield.DeleteAll;
                            xpath.NamespaceManager.Variables.Clear();
                            xpath.Select = select;
                            for (var match = Regex.Match(select, @"\$(\w+)", RegexOptions.Compiled); match.Success; match = match.NextMatch()) {
                                foreach (FieldValue v in args.Values) {
                                    if (v.Name == match.Groups[1].Value) {
                                        if (!(xpath.NamespaceManager.Variables.ContainsKey(v.Name))) {
                                            xpath.NamespaceManager.AddVariable(v.Name, v.Value);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        else {
                            ConfigureCommand(cmd, null, CommandConfigurationType.Update, args.Values);
                            xpath.Yield = XPathOperationYield.DeleteAll;
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
