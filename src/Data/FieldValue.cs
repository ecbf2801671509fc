namespace VelsaLia.Data {
    /// <summary>
    /// The value of a field in an action: the original value, the new one and whether it changed.
    /// </summary>
    public class FieldValue {
        private string _name;
        private object _oldValue;
        private object _newValue;
        private bool _modified;

        /// <summary>
        /// A value entered for the field, as for a new row: it counts as modified.
        /// </summary>
        public FieldValue(string name, object value) {
            _name = name;
            _newValue = value;
            _modified = true;
        }

        public FieldValue(string name, object oldValue, object newValue) {
            _name = name;
            _oldValue = oldValue;
            _newValue = newValue;
            _modified = !object.Equals(oldValue, newValue);
        }

        public string Name {
            get { return _name; }
        }

        public object OldValue {
            get { return _oldValue; }
        }

        public object NewValue {
            get { return _newValue; }
            set { _newValue = value; }
        }

        public bool Modified {
            get { return _modified; }
            set { _modified = value; }
        }

        /// <summary>
        /// The new value when the field was modified, else the original one.
        /// </summary>
        public object Value {
            get { return _modified ? _newValue : _oldValue; }
        }
    }
}
