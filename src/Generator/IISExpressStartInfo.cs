using System;

namespace VelsaLia.Generator {
    /// <summary>
    /// Holds the settings used to start the IIS Express web server
    /// </summary>
    public class IISExpressStartInfo {
        #region Public Methods
        #region Static

        /// <summary>
        /// Creates the start settings for the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="port">The port.</param>
        /// <returns>A new IISExpressStartInfo instance or null if IIS Express is not enabled</returns>
        public static IISExpressStartInfo Create(string path, string port, string framework, string windowsAuthentication, string query) {
            // Returns null when IIS Express is turned off, so callers must check the result before
            // using it.
            IISExpressStartInfo result = IISExpress.Enabled ? new IISExpressStartInfo() : null;
            if (result != null) {
                // Sites under a TestBench folder get a "Preview" suffix, which keeps them apart
                // from the main site name. The folder is found whichever separator the path uses.
                result.Name = ProjectBuilder.ProjectName + (path.Replace('/', '\\').Contains(@"\TestBench\") ? "Preview" : string.Empty);
                result.Path = path;
                result.Port = port;
                result.Framework = framework;
                result.WindowsAuthentication = windowsAuthentication;
                // The "$PreviewMode" marker opens default.aspx; any other query string, including
                // an empty one, is appended straight to Pages/Home.aspx.
                result.RelativePath = query == "$PreviewMode" ? "default.aspx" : "Pages/Home.aspx" + query;
            }
            return result;
        }

        #endregion // Static
        #endregion public Methods

        #region Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public string Port { get; set; }
        /// <summary>
        /// Gets or sets the framework.
        /// </summary>
        public string Framework { get; set; }
        /// <summary>
        /// Gets or sets the windows authentication.
        /// </summary>
        public string WindowsAuthentication { get; set; }
        /// <summary>
        /// Gets or sets the relative path.
        /// </summary>
        public string RelativePath { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [use app preview].
        /// </summary>
        public bool UseAppPreview { get; set; }
        /// <summary>
        /// Gets or sets the preview.
        /// </summary>
        public string Preview { get; set; }
        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        public string Client { get; set; }
        #endregion // Properties
    }
}
