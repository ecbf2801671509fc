// Until the team sync part brings in SyncClient.cs: the member of SyncClient that XmlBuilder
// calls (the name of the user's sync log). Delete this file then.
using System;
using System.Text.RegularExpressions;

namespace VelsaLia.Designer {
    public class SyncClient {
        public static string GetLogFileName() {
            return String.Format("Sync.{0}.xml", Regex.Replace(String.Format("{0}.{1}", Environment.MachineName, Environment.UserName), @"\W", "-"));
        }
    }
}
