using System;
using System.IO;
using VelsaLia.UI;

namespace VelsaLia.Tests
{
    /// <summary>
    /// Installs the repo's Library and the example project into the documents folder ($HOME).
    /// </summary>
    public static class Installed
    {
        static Installed()
        {
            LibraryManager.MyDocuments = Environment.GetEnvironmentVariable("HOME");
            string path = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(path, "examples")))
                path = Path.GetDirectoryName(path);
            Repo = path;
            // The program runs from its folder: the preview finds IIS Express and VelsaLia.exe there.
            Environment.CurrentDirectory = Path.Combine(path, "bin");
        }

        /// <summary>
        /// The data providers of the configuration (Npgsql) are read once when the tests load,
        /// before any test starts System.Web, which under Mono puts the web's configuration in
        /// place of the test's.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ReadDataProviders()
        {
            System.Data.Common.DbProviderFactories.GetFactoryClasses();
        }

        public static string Repo { get; }

        public static string LibraryRoot => LibraryManager.Current.LibraryRoot.Replace('\\', Path.DirectorySeparatorChar);

        /// <summary>
        /// A fresh copy of the example under Projects\&lt;project type&gt;\&lt;name&gt;, with the Library
        /// installed; a script given becomes the project type's script.
        /// </summary>
        public static string Example(string projectType, string name, string script = null)
        {
            Copy(Path.Combine(Repo, "Library"), LibraryRoot);
            if (script != null)
            {
                Directory.CreateDirectory(Path.Combine(LibraryRoot, projectType));
                File.WriteAllText(Path.Combine(LibraryRoot, projectType, "VelsaLia.Project.xml"), script);
            }
            string project = Path.Combine(Path.GetDirectoryName(LibraryRoot), "Projects", projectType, name);
            if (Directory.Exists(project))
                Directory.Delete(project, true);
            Copy(Path.Combine(Repo, "examples", "OrderDesk"), project);
            return project;
        }

        internal static void Copy(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                Copy(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
