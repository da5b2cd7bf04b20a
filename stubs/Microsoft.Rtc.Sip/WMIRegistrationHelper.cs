// Stand-in for the SIP server's Microsoft.Rtc.Sip API (the server is not to be had here): the
// server's registration of applications. Each registered application is a line
// "name<TAB>URI<TAB>GUID" in the file that the environment variable SIPSERVER_APPS names (default:
// sipserver-apps.txt in the temporary folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Rtc.Sip
{
    public class WMIRegistrationHelper
    {
        private readonly string name;
        private readonly string uri;
        private readonly string guid;

        /// <summary>Puts the GUID of an application already registered under this URI into guid.</summary>
        public WMIRegistrationHelper(string name, string uri, ref string guid)
        {
            foreach (string[] entry in Entries().Select(l => l.Split('\t')))
            {
                if (entry[1] == uri) guid = entry[2];
            }
            this.name = name;
            this.uri = uri;
            this.guid = guid;
        }

        public void Register()
        {
            File.WriteAllLines(FileName, Others().Concat(new string[] { name + "\t" + uri + "\t" + guid }));
        }

        public void Unregister()
        {
            File.WriteAllLines(FileName, Others());
        }

        private static string FileName
        {
            get { return Environment.GetEnvironmentVariable("SIPSERVER_APPS") ?? Path.Combine(Path.GetTempPath(), "sipserver-apps.txt"); }
        }

        private static IEnumerable<string> Entries()
        {
            return File.Exists(FileName) ? File.ReadAllLines(FileName).Where(l => l != "") : new string[0];
        }

        private string[] Others()
        {
            return Entries().Where(l => l.Split('\t')[1] != uri).ToArray();
        }
    }
}
