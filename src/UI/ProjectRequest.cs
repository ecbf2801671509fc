/*
 * Holds a request name, fixed at construction, and an argument bag keyed by string. The bag is
 * kept sorted by the default string comparer, and callers fill it directly.
 */
using System.Collections.Generic;

namespace VelsaLia.UI {
	public class ProjectRequest {
		private string _name;
		public string Name {
			get {
				return _name;
			}
		}

		private SortedDictionary<string, object> _arguments;
		public SortedDictionary<string, object> Arguments {
			get {
				return _arguments;
			}
		}

		public ProjectRequest(string name) {
			_name = name;
			_arguments = new SortedDictionary<string, object>();
		}
    }
}
