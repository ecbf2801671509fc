namespace VelsaLia.Designer.Tools {
    /// <summary>
    /// What a drop on an explorer tree does; the name in lower case is the node-set action.
    /// </summary>
    public enum DragDropAction {
        None,
        Move,
        Copy,
        Before,
        After
    }
}
