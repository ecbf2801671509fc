using System;
using System.IO;
using System.Threading;
using System.Xml.Xsl;
using VelsaLia.Generator;

namespace VelsaLia.UI
{
    /// <summary>
    /// What the pages call for documents and publishing: page documents, their transforms and
    /// saves under the Projects and Publish folders, and the FTP publish with its busy flag and
    /// progress.
    /// </summary>
    public partial class ProjectContext
    {
        /// <summary>
        /// Set while a publish runs; clearing it stops the publish.
        /// </summary>
        public static bool UIBusyStatic { get; set; }

        public static float UIProgressStatic { get; set; }

        private static string PublishRoot
        {
            get { return Path.Combine(ProjectBuilder.Root, "Publish"); }
        }

        public DomDocumentLite CreateDocument()
        {
            return new DomDocumentLite();
        }

        public string SystemTransform(DomDocumentLite document, string path)
        {
            return Transform(document, Path.Combine(ProjectBuilder.LibraryRoot, "_System", path));
        }

        public string Transform(DomDocumentLite document, string path)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(path.Replace('\\', Path.DirectorySeparatorChar));
            using (StringWriter writer = new StringWriter())
            {
                xslt.Transform(document.Navigator, null, writer);
                return writer.ToString();
            }
        }

        public void SaveToProjectsRoot(string path, DomDocumentLite document)
        {
            Save(ProjectBuilder.ProjectsRoot, path, document);
        }

        public void SaveToPublishRoot(string path, DomDocumentLite document)
        {
            Save(PublishRoot, path, document);
        }

        private static void Save(string root, string path, DomDocumentLite document)
        {
            string fileName = Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            document.save(fileName);
        }

        /// <summary>
        /// Publishes the folder (relative to the Publish folder) to the FTP or FTPS server at url by
        /// the JSON manifest, on a thread of its own while UIBusyStatic stays set.
        /// </summary>
        public void PublishToFtp(string url, string userName, string password, string manifest, string folder)
        {
            UIBusyStatic = true;
            UIProgressStatic = 0;
            Thread thread = new Thread(FTPPublisher.PerformOperations);
            thread.IsBackground = true;
            thread.Start(new string[] { url, userName, password, manifest,
                Path.Combine(PublishRoot, folder.Replace('\\', Path.DirectorySeparatorChar)) });
        }
    }
}
