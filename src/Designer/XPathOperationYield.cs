namespace VelsaLia.Designer {
    /// <summary>
    /// The operation an XPath command performs on a designer document. The names are written to
    /// the change logs and read back, so they must not change.
    /// </summary>
    public enum XPathOperationYield {
        Update,
        Insert,
        Delete,
        DeleteAll,
        MoveUp,
        MoveDown,
        MakeFirst,
        MakeLast,
        NodeSet
    }
}
