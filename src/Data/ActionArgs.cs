namespace VelsaLia.Data {
    /// <summary>
    /// The arguments of an action: the command, the controller and view, and the row's values.
    /// </summary>
    public class ActionArgs {
        public string Controller { get; set; }
        public string View { get; set; }
        public string CommandName { get; set; }
        public string CommandArgument { get; set; }
        public string LastCommandName { get; set; }
        public FieldValue[] Values { get; set; }

        /// <summary>
        /// Values of the master row that the view is filtered by, if any.
        /// </summary>
        public FieldValue[] ExternalFilter { get; set; }
    }
}
