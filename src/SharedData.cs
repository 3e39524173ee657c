/*
 * One shared object holds the run mode chosen at startup, the plugin name, the data and resource
 * folders under the common application data folder, and the server address, which an environment
 * variable can override.
 */
using System;
using System.IO;
using System.Linq;
using QuaviNo.Download;

namespace QuaviNo
{
    public class SharedData
    {
        public static SharedData Instance { get; } = new SharedData();

        public enum AppMode
        {
            REGISTRATION,
            DEREGISTRATION,
            MAC,
            INFO
        }

        public AppMode appMode = AppMode.REGISTRATION;

        public string pluginName = "QuaviNo";

        public string MonkeyDir;
        public string ResourceDir;

        // QUAVINO_SERVER_URL points the server calls at another machine.
        public string serverURL = Environment.GetEnvironmentVariable("QUAVINO_SERVER_URL") ?? "https://www.vendor.example";

        private SharedData()
        {
            MonkeyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorbeBex");
            // ResourceDir ends with a separator so file names can be appended by plain
            // concatenation, as in CheckXMLNeedsUpdating.
            ResourceDir = Path.Combine(MonkeyDir, "Resources") + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Keeps only the text after the last slash, so a url ending in /xml/a.xml checks
        /// ResourceDir for a.xml; a file that already exists means no update.
        /// </summary>
        public bool CheckXMLNeedsUpdating(string url)
        {
            return !File.Exists(ResourceDir + url.Substring(url.LastIndexOf('/') + 1));
        }

        /// <summary>
        /// For example, 010002003004005006 becomes 0A0203040506, and multiple addresses stay joined
        /// by ^.
        /// </summary>
        public static string GetMacAddressesHex()
        {
            // Downloader writes each byte as three decimal digits.
            return string.Join("^", Downloader.GetMacAddresses().Split('^').Select(mac =>
                string.Concat(Enumerable.Range(0, 6).Select(i => byte.Parse(mac.Substring(i * 3, 3)).ToString("X2")))));
        }
    }
}
