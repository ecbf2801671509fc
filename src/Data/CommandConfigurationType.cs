namespace VelsaLia.Data {
    /// <summary>
    /// What a command is configured for; Insert, Update and Delete are also the names of the
    /// commands that change data.
    /// </summary>
    public enum CommandConfigurationType {
        Select,
        Insert,
        Update,
        Delete
    }
}
