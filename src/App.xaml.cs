/*
 * Reads the first command-line word to choose how the program runs. Three words set a mode on the
 * SharedData singleton and then open the main window. The pulse word sends a server request with
 * no window. Three download words fetch the server's address list and install the files, also with
 * no window. Any other word, or no argument, opens the main window in the default registration
 * mode.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using QuaviNo.Download;
using Serilog;

namespace QuaviNo
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(Path.GetTempPath(), "QuaviNo.log"))
                .CreateLogger();

            SharedData data = SharedData.Instance;
            string word = e.Args.Length > 0 ? e.Args[0] : "";

            switch (word)
            {
                case "deregister":
                    data.appMode = SharedData.AppMode.DEREGISTRATION;
                    break;
                case "mac":
                    data.appMode = SharedData.AppMode.MAC;
                    break;
                case "info":
                    data.appMode = SharedData.AppMode.INFO;
                    break;
                case "pulse":
                    // The second argument names the pulse file. Pulse runs on without being
                    // awaited, and it ends the program itself when there is no message and no
                    // window was passed to it.
                    WebActivation.Instance.pulseFileName = e.Args.Length > 1 ? e.Args[1] : "";
                    WebActivation.Instance.Pulse();
                    return;
                case "profiles":
                case "packs":
                case "xml":
                    StartDownload(e.Args);
                    return;
            }

            new MainWindow().Show();
        }

        /// <summary>
        /// Expects the download word, a server ID and then item IDs; for example, profiles 1 12 15
        /// gives server 1 and IDs 12 and 15. A missing or non-numeric server ID makes the parse
        /// throw. The address list is fetched first, and its callback starts the file download,
        /// which exits with 0 once installed.
        /// </summary>
        private void StartDownload(string[] args)
        {
            // No window is open, so a closed failure dialog must not end the program with exit code 0.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            int serverID = int.Parse(args[1]);
            List<int> ids = args.Skip(2).Select(int.Parse).ToList();

            XMLDownloader xmlDownloader = new XMLDownloader();
            Downloader downloader = new Downloader();
            xmlDownloader.downloadFailed = DownloadFailed;
            downloader.downloadFailed = DownloadFailed;
            downloader.installComplete = () => Shutdown(0);

            if (args[0] == "xml")
            {
                xmlDownloader.downloadSucceded = downloads => downloader.StartXMLDownload(downloads, serverID);
                _ = xmlDownloader.GetXMLXML();
            }
            else
            {
                xmlDownloader.downloadSucceded = downloads => downloader.StartProfileDownload(downloads, serverID);
                _ = args[0] == "profiles" ? xmlDownloader.GetProfileXMLs(ids) : xmlDownloader.GetPackXMLs(ids);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so exit code 1 is set only after the user has
        /// read the message.
        /// </summary>
        private void DownloadFailed(string message)
        {
            FailedWindow failedWindow = new FailedWindow();
            failedWindow.setMessage(message);
            failedWindow.ShowDialog();
            Shutdown(1);
        }
    }
}
