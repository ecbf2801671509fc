using System.Collections.Generic;

namespace VelsaLia.Data {
    /// <summary>
    /// A page of rows: each row holds the values of Fields in the same order.
    /// </summary>
    public class ViewPage {
        private List<DataField> _fields = new List<DataField>();
        private List<object[]> _rows = new List<object[]>();

        public ViewPage() {
            PageSize = int.MaxValue;
            TotalRowCount = -1;
        }

        public ViewPage(PageRequest request) : this() {
            Filter = request.Filter;
            SortExpression = request.SortExpression;
            PageSize = request.PageSize;
        }

        public List<DataField> Fields {
            get { return _fields; }
        }

        public List<object[]> Rows {
            get { return _rows; }
        }

        public string[] Filter { get; private set; }
        public string SortExpression { get; private set; }
        public int PageSize { get; private set; }

        /// <summary>
        /// The number of rows that match the filter, or -1 when it was not requested.
        /// </summary>
        public int TotalRowCount { get; internal set; }

        public DataField FindField(string name) {
            foreach (DataField field in _fields) {
                if (field.Name == name) {
                    return field;
                }
            }
            return null;
        }
    }
}
