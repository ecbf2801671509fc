<%@ WebService Language="C#" Class="Updates" %>
// Stands in for the vendor's update service (updates.asmx), hosted by stubs/AspNetHost. It answers
// CheckForUpdates from the folder of releases named by the UPDATES_RELEASES environment variable:
// each subfolder is a library folder, each of its subfolders a release; the highest release of
// each folder is answered. The subscriptions are not read.
using System;
using System.IO;
using System.Linq;
using System.Web.Services;

[WebService(Namespace = "http://vendor.example/services/updates")]
[WebServiceBinding(Name = "UpdatesSoap", Namespace = "http://vendor.example/services/updates")]
public class Updates : WebService
{
    [WebMethod]
    public FolderInfo[] CheckForUpdates(string subscriptions)
    {
        string root = Environment.GetEnvironmentVariable("UPDATES_RELEASES");
        if (String.IsNullOrEmpty(root) || !Directory.Exists(root))
            return new FolderInfo[0];
        return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => new FolderInfo {
                Name = Path.GetFileName(d),
                Release = Directory.GetDirectories(d).Select(Path.GetFileName)
                    .OrderBy(r => Version.TryParse(r, out Version v) ? v : new Version()).ThenBy(r => r, StringComparer.Ordinal)
                    .LastOrDefault() })
            .ToArray();
    }
}

public class FolderInfo
{
    public string Name { get; set; }
    public string Release { get; set; }
}
