using System.Net;
using System.Text;

namespace VelsaLia.UI
{
    public static class LibraryDownloader
    {
        /// <summary>
        /// Port of the local studio on this machine; a generated app finds it in appstudio.json.
        /// </summary>
        public static int StudioPort { get; set; } = 8090;

        public static WebClient CreateWebClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "VelsaLia";
            return client;
        }
    }
}
