using System;
using System.Collections.Generic;
using System.Reflection;

namespace VelsaLia.Data {
    /// <summary>
    /// The business rules of a data controller (its "handler"): run for the actions of the
    /// controller, after the data of Insert, Update and Delete has changed, and by command for
    /// the others.
    /// </summary>
    public class BusinessRules {
        private ActionArgs _args;
        private ActionResult _result;

        public ActionResult Result {
            get { return _result; }
        }

        internal void ProcessAction(ActionArgs args, ActionResult result, bool afterSql) {
            _args = args;
            _result = result;
            if (afterSql) {
                AfterSqlAction(args, result);
            }
            else {
                ExecuteAction(args, result);
            }
        }

        /// <summary>
        /// Runs the methods marked with ControllerAction for this controller, command and
        /// argument.
        /// </summary>
        protected virtual void ExecuteAction(ActionArgs args, ActionResult result) {
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                foreach (ControllerActionAttribute action in method.GetCustomAttributes(typeof(ControllerActionAttribute), true)) {
                    if (action.Controller == args.Controller && action.CommandName == args.CommandName && (string.IsNullOrEmpty(action.Argument) || action.Argument == args.CommandArgument)) {
                        method.Invoke(this, BindParameters(method, args));
                        break;
                    }
                }
            }
        }

        protected virtual void AfterSqlAction(ActionArgs args, ActionResult result) {
        }

        private object[] BindParameters(MethodInfo method, ActionArgs args) {
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) {
                ParameterInfo p = parameters[i];
                if (p.Name.Equals("controller", StringComparison.OrdinalIgnoreCase)) {
                    values[i] = args.Controller;
                }
                else if (p.Name.Equals("viewId", StringComparison.OrdinalIgnoreCase)) {
                    values[i] = args.View;
                }
                else if (args.Values != null) {
                    foreach (FieldValue v in args.Values) {
                        if (v.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) {
                            values[i] = typeof(FieldValue).IsAssignableFrom(p.ParameterType) ? v : v.Value;
                            break;
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Sets the new value of a field of the current row, adding the field when the row has
        /// none by that name.
        /// </summary>
        protected void UpdateFieldValue(string fieldName, object value) {
            List<FieldValue> values = new List<FieldValue>();
            if (_args.Values != null) {
                values.AddRange(_args.Values);
            }
            foreach (FieldValue v in values) {
                if (v.Name == fieldName) {
                    v.NewValue = value;
                    v.Modified = true;
                    return;
                }
            }
            values.Add(new FieldValue(fieldName, value));
            _args.Values = values.ToArray();
        }
    }
}
