namespace VelsaLia.Data {
    /// <summary>
    /// A data controller: reads pages of rows and runs actions on them.
    /// </summary>
    public interface IDataController {
        ViewPage GetPage(string controller, string view, PageRequest request);
        ActionResult Execute(string controller, string view, ActionArgs args);
    }
}
