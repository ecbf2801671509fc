// Stands in for IIS Express (iisexpress.exe), a Windows host program this machine lacks. With no
// arguments it writes the per-user IISExpress\config\applicationhost.config when it is missing:
// application pools, an empty list of sites and the authentication schemes. With /site:"<name>" it
// reads the site's physical path and its "*:<port>:localhost" binding from that file and serves the
// folder on 127.0.0.1 at that port by handing its process on to stubs/AspNetHost (Mono's xsp4 does
// not start under this Mono), which stays up like the real server.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace IISExpressStandIn
{
    public static class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execvp(string file, string[] argv);

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private const string Configuration =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.applicationHost>
    <applicationPools>
      <add name=""Clr4IntegratedAppPool"" managedRuntimeVersion=""v4.0"" managedPipelineMode=""Integrated"" />
      <add name=""Clr2IntegratedAppPool"" managedRuntimeVersion=""v2.0"" managedPipelineMode=""Integrated"" />
    </applicationPools>
    <sites>
    </sites>
  </system.applicationHost>
  <system.webServer>
    <security>
      <authentication>
        <anonymousAuthentication enabled=""true"" />
        <basicAuthentication enabled=""false"" />
        <windowsAuthentication enabled=""false"" />
      </authentication>
    </security>
  </system.webServer>
</configuration>
";

        public static int Main(string[] args)
        {
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress", "config", "applicationhost.config");
            string site = null;
            foreach (string arg in args)
                if (arg.StartsWith("/site:", StringComparison.OrdinalIgnoreCase))
                    site = arg.Substring(6).Trim('"');
            if (!File.Exists(config))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, Configuration);
            }
            if (site == null)
                return 0;
            XmlDocument document = new XmlDocument();
            document.Load(config);
            XmlElement element = null;
            foreach (XmlElement e in document.SelectNodes("/configuration/system.applicationHost/sites/site"))
                if (e.GetAttribute("name").Equals(site, StringComparison.OrdinalIgnoreCase))
                    element = e;
            if (element == null)
            {
                Console.Error.WriteLine("Cannot find site \"{0}\".", site);
                return 1;
            }
            string path = ((XmlElement)element.SelectSingleNode("application[@path='/']/virtualDirectory[@path='/']")).GetAttribute("physicalPath");
            string[] binding = ((XmlElement)element.SelectSingleNode("bindings/binding[@protocol='http']")).GetAttribute("bindingInformation").Split(':');
            Console.WriteLine("Starting site \"{0}\" at http://localhost:{1}/ from {2}", site, binding[1], path);
            string host = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "AspNetHost.exe");
            setenv("MONO_PATH", Path.GetDirectoryName(host), 1);
            execvp("mono", new[] { "mono", host, "--port", binding[1], "--root", path.Replace('\\', Path.DirectorySeparatorChar), null });
            Console.Error.WriteLine("Cannot start the host: error {0}.", Marshal.GetLastWin32Error());
            return 1;
        }
    }
}
