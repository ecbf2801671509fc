/*
 * Base class for data controllers. It reads an XML controller definition, runs the selected view's
 * command to fill pages of rows, and executes actions. SelectView must run before CommandNode,
 * CreateCommand, PopulatePageFields or CreateBusinessRules, because they read _config and _view;
 * GetPage and Execute each call it first. GetPage runs the Select command and copies rows into a
 * ViewPage. Execute runs Insert, Update or Delete through the subclass's ConfigureCommand and then
 * hands the action to the business rules type named by the definition. The static TypeMap turns
 * the type names of field definitions into CLR types when filter values become parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace VelsaLia.Data {
    /// <summary>
    /// The base of data controllers. A subclass supplies the configuration, the connection and
    /// the way a command is prepared; the controller selects the view, reads pages of rows and
    /// runs actions through the controller's business rules (the "handler" attribute of its
    /// definition).
    /// </summary>
    public abstract class Controller : IDataController {
        /// <summary>
        /// Keyed by Type.Name ("String", "Int32", "Byte[]", "Object"...), which is the spelling a
        /// field's "type" attribute must use for AppendFilterExpressionsToWhere to convert filter
        /// values.
        /// </summary>
        public static SortedDictionary<string, Type> TypeMap;

        static Controller() {
            TypeMap = new SortedDictionary<string, Type>();
            // The fifteen types all have distinct names, so Add, which throws on a duplicate key,
            // succeeds for each of them.
            foreach (Type t in new Type[] { typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[]), typeof(object) }) {
                TypeMap.Add(t.Name, t);
            }
        }

        /// <summary>
        /// Loaded by SelectView and reused while the controller name stays the same.
        /// </summary>
        private ControllerConfiguration _config;
        private string _controllerName;
        /// <summary>
        /// A clone of the selected view element, or null when no view id matched.
        /// </summary>
        private XPathNavigator _view;

        protected string ControllerName {
            get { return _controllerName; }
        }

        /// <summary>
        /// The command of the selected view, else the controller's first command.
        /// </summary>
        internal XPathNavigator CommandNode {
            get {
                // With no view, commandId is empty. A command without an id attribute then
                // matches, because GetAttribute returns an empty string for a missing attribute.
                string commandId = _view == null ? string.Empty : _view.GetAttribute("commandId", string.Empty);
                XPathNodeIterator commands = _config.Navigator.Select("/c:dataController/c:commands/c:command", _config.Resolver);
                XPathNavigator first = null;
                while (commands.MoveNext()) {
                    if (first == null) {
                        // Cloned because the iterator's Current moves on with each MoveNext.
                        first = commands.Current.Clone();
                    }
                    if (commands.Current.GetAttribute("id", string.Empty) == commandId) {
                        return commands.Current;
                    }
                }
                // Null when the definition has no commands; CreateCommand then leaves CommandText
                // unset.
                return first;
            }
        }

        protected abstract ControllerConfiguration CreateConfiguration(string controller);

        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// Execute passes a null page with the action's values; GetPage passes its page with null
        /// values.
        /// </summary>
        protected abstract bool ConfigureCommand(DbCommand command, ViewPage page, CommandConfigurationType commandConfiguration, FieldValue[] values);

        /// <summary>
        /// GetPage checks this after each row read. Returning true stops the read after the first
        /// row, so a requested TotalRowCount becomes 1.
        /// </summary>
        protected virtual bool YieldsSingleRow(DbCommand command) {
            return false;
        }

        /// <summary>
        /// Loads the controller's configuration (once per controller) and selects the view; an
        /// unknown view leaves the controller's first command in use.
        /// </summary>
        protected void SelectView(string controller, string view) {
            // The definition is reloaded only when the controller name changes, so repeated calls
            // for one controller read it once.
            if (_config == null || _controllerName != controller) {
                _config = CreateConfiguration(controller);
            }
            _controllerName = controller;
            // Reset first so that an unmatched view id does not keep the previous view.
            _view = null;
            XPathNodeIterator views = _config.Navigator.Select("/c:dataController/c:views/c:view", _config.Resolver);
            while (views.MoveNext()) {
                if (views.Current.GetAttribute("id", string.Empty) == view) {
                    _view = views.Current.Clone();
                    break;
                }
            }
        }

        protected DbCommand CreateCommand(DbConnection connection) {
            DbCommand command = connection.CreateCommand();
            // Each use of CommandNode repeats the search through the commands. The command text is
            // trimmed of surrounding whitespace.
            XPathNavigator text = CommandNode == null ? null : CommandNode.SelectSingleNode("c:text", _config.Resolver);
            if (text != null) {
                command.CommandText = text.Value.Trim();
            }
            return command;
        }

        protected void PopulatePageFields(ViewPage page) {
            // Filled only when empty, so a second call does not add each field again.
            if (page.Fields.Count == 0) {
                XPathNodeIterator fields = _config.Navigator.Select("/c:dataController/c:fields/c:field", _config.Resolver);
                while (fields.MoveNext()) {
                    page.Fields.Add(new DataField(fields.Current, _config.Resolver));
                }
            }
        }

        /// <summary>
        /// Appends the page's filter ("Field:=value", "Field:=null") as a where clause: each value
        /// becomes a parameter p0, p1... of the command, typed as its field.
        /// </summary>
        protected void AppendFilterExpressionsToWhere(StringBuilder sb, ViewPage page, DbCommand command, SelectClauseDictionary expressions, string whereClause) {
            bool first = true;
            if (!string.IsNullOrEmpty(whereClause)) {
                sb.AppendFormat("where ({0})", whereClause);
                first = false;
            }
            foreach (string filter in page.Filter) {
                // "City:=Berlin" gives field "City" and value "Berlin"; Singleline lets a value
                // span lines. An entry that does not match, or whose lower-cased field has no
                // expression, is skipped without error.
                Match m = Regex.Match(filter, @"^(\w+):=(.*)$", RegexOptions.Singleline);
                string expression;
                if (!m.Success || !expressions.TryGetValue(m.Groups[1].Value.ToLower(), out expression)) {
                    continue;
                }
                sb.Append(first ? "where " : " and ");
                first = false;
                string value = m.Groups[2].Value;
                // The literal text "null" becomes an "is null" test rather than a parameter.
                if (value == "null") {
                    sb.AppendFormat("({0} is null)", expression);
                }
                else {
                    DbParameter p = command.CreateParameter();
                    // Named from the current parameter count: with two parameters already on the
                    // command, this one is "p2".
                    p.ParameterName = "p" + command.Parameters.Count;
                    DataField field = page.FindField(m.Groups[1].Value);
                    Type type;
                    // A field typed "Int32" turns "42" into the int 42. With no field, an unmapped
                    // type or "Object", the text is passed as is. Text that Convert.ChangeType
                    // cannot parse throws out of this method.
                    p.Value = field != null && TypeMap.TryGetValue(field.Type, out type) && type != typeof(object) ? Convert.ChangeType(value, type) : value;
                    command.Parameters.Add(p);
                    sb.AppendFormat("({0} = {1})", expression, p.ParameterName);
                }
            }
        }

        public virtual ViewPage GetPage(string controller, string view, PageRequest request) {
            SelectView(controller, view);
            ViewPage page = new ViewPage(request);
            using (DbConnection connection = CreateConnection()) {
                DbCommand command = CreateCommand(connection);
                ConfigureCommand(command, page, CommandConfigurationType.Select, null);
                int count = 0;
                // Every row is counted, but only the first PageSize rows are kept. With PageSize
                // 10 and 25 rows, the page holds 10 rows and a requested TotalRowCount is 25.
                using (DbDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        count++;
                        if (page.Rows.Count < page.PageSize) {
                            // Row width follows page.Fields as left by ConfigureCommand, since
                            // GetPage does not call PopulatePageFields itself.
                            object[] row = new object[page.Fields.Count];
                            for (int i = 0; i < row.Length; i++) {
                                object v = reader[page.Fields[i].Name];
                                // DBNull becomes null in the row.
                                row[i] = DBNull.Value.Equals(v) ? null : v;
                            }
                            page.Rows.Add(row);
                        }
                        if (YieldsSingleRow(command)) {
                            break;
                        }
                    }
                }
                if (request.RequiresRowCount) {
                    // Otherwise TotalRowCount keeps the -1 set by ViewPage.
                    page.TotalRowCount = count;
                }
            }
            if (!request.RequiresMetaData) {
                // Rows are already built, so clearing the fields only drops the field list from
                // the returned page.
                page.Fields.Clear();
            }
            return page;
        }

        /// <summary>
        /// Insert, Update and Delete change the data and then run the business rules' after-SQL
        /// step; any other command goes to the business rules. Errors come back in the result.
        /// </summary>
        public virtual ActionResult Execute(string controller, string view, ActionArgs args) {
            ActionResult result = new ActionResult();
            // Overwritten with the method's arguments, so the business rules see the controller
            // and view actually in use.
            args.Controller = controller;
            args.View = view;
            try {
                SelectView(controller, view);
                // Created before any SQL runs, so an unloadable handler type fails before data
                // changes.
                BusinessRules rules = CreateBusinessRules();
                CommandConfigurationType commandConfiguration;
                // Enum.TryParse is case-sensitive here: "Insert" takes the data path, while
                // "insert", "Select" or any custom command goes to the business rules.
                if (Enum.TryParse(args.CommandName, out commandConfiguration) && commandConfiguration != CommandConfigurationType.Select) {
                    if (commandConfiguration == CommandConfigurationType.Insert) {
                        // Keys are added before ConfigureCommand, so the command sees every key
                        // field of the new row.
                        AddMissingKeys(args);
                    }
                    using (DbConnection connection = CreateConnection()) {
                        DbCommand command = CreateCommand(connection);
                        ConfigureCommand(command, null, commandConfiguration, args.Values);
                        command.ExecuteNonQuery();
                    }
                    // Runs AfterSqlAction only after ExecuteNonQuery has returned; the base class
                    // does nothing there.
                    rules.ProcessAction(args, result, true);
                }
                else {
                    rules.ProcessAction(args, result, false);
                }
            }
            catch (Exception ex) {
                // Rule methods run through MethodInfo.Invoke, which wraps their exceptions.
                // Unwrapping reports the innermost message to the user.
                while (ex is TargetInvocationException && ex.InnerException != null) {
                    ex = ex.InnerException;
                }
                // Failures are returned in Errors instead of being thrown to the caller.
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// A new row gets every key field: a key that is not given has no value yet (a template
        /// may generate it).
        /// </summary>
        private void AddMissingKeys(ActionArgs args) {
            // A fresh page has no fields, so PopulatePageFields loads every field of the
            // definition.
            ViewPage page = new ViewPage();
            PopulatePageFields(page);
            List<FieldValue> values = new List<FieldValue>();
            if (args.Values != null) {
                values.AddRange(args.Values);
            }
            foreach (DataField field in page.Fields) {
                // Names are compared exactly, so a value named "customerid" does not count for a
                // key "CustomerID".
                if (field.IsPrimaryKey && values.Find(v => v.Name == field.Name) == null) {
                    values.Add(new FieldValue(field.Name, null));
                }
            }
            args.Values = values.ToArray();
        }

        private BusinessRules CreateBusinessRules() {
            string handler = _config.Navigator.SelectSingleNode("/c:dataController", _config.Resolver).GetAttribute("handler", string.Empty);
            // Type.GetType with true throws when the type cannot be found, and the cast throws
            // when the type does not derive from BusinessRules; Execute catches both.
            Type type = string.IsNullOrEmpty(handler) ? null : Type.GetType(handler, true);
            return type == null ? new BusinessRules() : (BusinessRules)Activator.CreateInstance(type);
        }
    }
}
