using System.Collections.Generic;

namespace VelsaLia.Data {
    /// <summary>
    /// Lower-cased field names mapped to the expressions that a filter writes for them.
    /// </summary>
    public class SelectClauseDictionary : SortedDictionary<string, string> {
    }
}
