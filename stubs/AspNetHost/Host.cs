// Stands in for Mono's xsp4 (which does not start under this Mono: its TLS types are gone from
// Mono.Security): serves an ASP.NET folder over HTTP on this machine through System.Web's own
// runtime on 127.0.0.1. Usage: MONO_PATH=<this program's folder> mono AspNetHost.exe --port <port>
// --root <folder>. MONO_PATH lets the application's domain load this program.
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public class Host : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            string port = "8080", root = ".";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = args[++i];
                else if (args[i] == "--root") root = args[++i];
            }
            root = Path.GetFullPath(root);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
            host.Run(port);
        }

        public void Run(string port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                HttpRuntime.ProcessRequest(new Request(context, body.ToArray()));
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>One HTTP request handed to ASP.NET and its answer written back.</summary>
    class Request : SimpleWorkerRequest
    {
        private readonly HttpListenerContext _context;
        private readonly byte[] _body;

        public Request(HttpListenerContext context, byte[] body)
            : base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            _context = context;
            _body = body;
        }

        // The whole path names the file: pages in subfolders are served, and there is no path info.
        public override string GetUriPath() { return _context.Request.Url.AbsolutePath; }
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetPathInfo() { return string.Empty; }
        public override string GetFilePathTranslated() { return Path.Combine(GetAppPathTranslated(), Uri.UnescapeDataString(GetUriPath()).TrimStart('/')); }
        public override string GetHttpVerbName() { return _context.Request.HttpMethod; }
        public override string GetKnownRequestHeader(int index) { return _context.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return _context.Request.Headers[name]; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override int GetPreloadedEntityBodyLength() { return _body.Length; }
        public override int GetTotalEntityBodyLength() { return _body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _context.Response.StatusCode = statusCode;
            _context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // The listener writes the length and the transfer encoding itself.
            if (name == "Content-Type")
                _context.Response.ContentType = value;
            else if (name != "Content-Length" && name != "Transfer-Encoding" && name != "Connection")
                _context.Response.Headers[name] = value;
        }

        public override void SendResponseFromMemory(byte[] data, int length) { _context.Response.OutputStream.Write(data, 0, length); }
        // Static files (the site's pages, scripts and styles) are sent by the runtime from their file.
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Position = offset;
                byte[] data = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(data, 0, data.Length);
                SendResponseFromMemory(data, read);
            }
        }
        public override void FlushResponse(bool finalFlush) { _context.Response.OutputStream.Flush(); }
        public override void EndOfRequest() { _context.Response.Close(); }
    }
}
