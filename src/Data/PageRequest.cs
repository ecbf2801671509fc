namespace VelsaLia.Data {
    /// <summary>
    /// A request for a page of rows: filter entries are written as "Field:=value" or "Field:=null".
    /// </summary>
    public class PageRequest {
        public PageRequest() {
            PageSize = int.MaxValue;
        }

        public string Controller { get; set; }
        public string View { get; set; }
        public string[] Filter { get; set; }
        public string SortExpression { get; set; }
        public int PageSize { get; set; }
        public bool RequiresMetaData { get; set; }
        public bool RequiresRowCount { get; set; }
    }
}
