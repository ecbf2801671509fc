/*
 * Pairs a field value with the XPath expression that selects its node, copying the name, old and
 * new values from the given FieldValue.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Xml.XPath;
using VelsaLia.Generator;
using System.Xml.Schema;
using System.Diagnostics;
using System.Web.SessionState;
using VelsaLia.Data;
using System.ComponentModel;
using System.Web.UI;

namespace VelsaLia.Designer {
    public class XPathFieldValue : FieldValue {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string _select;
        public string Select {
            get { return _select; }
            set { _select = value; }
        }

        public XPathFieldValue(FieldValue v, string select)
            : base(v.Name, v.OldValue, v.NewValue) {
            Modified = v.Modified;
            // The text null becomes a real null and Modified is recomputed, so an old null with
            // new text null ends up unmodified.
            if ("null".Equals(NewValue)) {
                NewValue = null;
                Modified = !(OldValue == NewValue);
            }
            _select = select;
        }

        /// <summary>
        /// Booleans are lowercased, so True becomes true.
        /// </summary>
        public string ValueAsString {
            get {
                string value = Convert.ToString(Value);
                if (Value is bool)
                    value = value.ToLower();
                return value;
            }
        }
    }
}
