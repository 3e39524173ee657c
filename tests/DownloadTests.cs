/*
 * Runs the download path against the local test server, with SharedData pointed at that server and
 * at a fresh temporary data folder for each test. The tests cover installing a zipped profile,
 * building per-region addresses for packs, and fetching XML files once and replacing them on a
 * direct download. They also check the failure messages for a bad folder, an empty list, a bad
 * address and a broken zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using QuaviNo.Download;
using Xunit;

namespace QuaviNo.Tests
{
    /// <summary>
    /// Tests in this collection change the SharedData singleton, so xUnit runs them one at a time
    /// instead of in parallel with WebActivationTests.
    /// </summary>
    [Collection("SharedData")]
    public class DownloadTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string monkeyDir = Directory.CreateTempSubdirectory("quavino").FullName;

        public DownloadTests()
        {
            SharedData shared = SharedData.Instance;
            shared.serverURL = server.URL;
            shared.MonkeyDir = monkeyDir;
            shared.ResourceDir = Path.Combine(monkeyDir, "Resources") + Path.DirectorySeparatorChar;
            // The resource folder must exist before XML files can be written into it.
            Directory.CreateDirectory(shared.ResourceDir);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(monkeyDir, true);
        }

        /// <summary>
        /// Ties the downloader's two callbacks to one completion source: installation completes the
        /// task and a failure faults it with the message, so awaiting the task surfaces the
        /// failure.
        /// </summary>
        private static Downloader DownloaderUntilDone(TaskCompletionSource done)
        {
            return new Downloader
            {
                installComplete = () => done.TrySetResult(),
                downloadFailed = message => done.TrySetException(new Exception(message))
            };
        }

        [Fact]
        public async Task ProfileJobInstallsTheProfileWithoutTheMacosxFolder()
        {
            // Builds a zip holding one profile file plus a copy under a second top-level folder,
            // which the install must leave out.
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string entry in new[] { "Kodak/a.txt", "__MACOSX/Kodak/._a.txt" })
                    {
                        using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                        writer.Write("profile");
                    }
                }
                server.files["/ProfilesFC/Kodak.zip"] = stream.ToArray();
            }
            // The reply offers the zip for server 1, the same server the download is later started
            // with.
            server.reply = "<response><url_list><ProfilesFC><url server_id=\"1\" url=\"" + server.URL
                + "/ProfilesFC/Kodak.zip\"/></ProfilesFC></url_list></response>";

            var installed = new TaskCompletionSource();
            Downloader downloader = DownloaderUntilDone(installed);
            var xmlDownloader = new XMLDownloader();
            xmlDownloader.downloadSucceded = downloads =>
            {
                Assert.Single(downloads);
                downloader.StartProfileDownload(downloads, 1);
            };

            await xmlDownloader.GetProfileXMLs(new List<int> { 12 });
            // The wait is capped at ten seconds, so a callback that never fires fails the test
            // instead of hanging it.
            await installed.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // Profiles go under MonkeyDir in a folder named after the zip.
            string installPath = monkeyDir + "\\Profiles\\Kodak";
            Assert.Equal("profile", File.ReadAllText(Path.Combine(installPath, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(installPath, "__MACOSX")));
        }

        [Fact]
        public async Task PackJobGivesOneAddressPerBucket()
        {
            // Each bucket's domain is joined with the style's base path. Servers 1 and 3 fill the
            // USA and Asia addresses, and the other regions stay null.
            server.reply = "<response><url_list><Server>"
                + "<bucket server_id=\"1\" domain=\"" + server.URL + "/usa\"/>"
                + "<bucket server_id=\"3\" domain=\"" + server.URL + "/asia\"/>"
                + "</Server><PackCM><style base_path=\"/PacksCM/Look.zip\"/></PackCM></url_list></response>";

            List<URLGroup>? groups = null;
            var xmlDownloader = new XMLDownloader { downloadSucceded = downloads => groups = downloads };
            await xmlDownloader.GetPackXMLs(new List<int> { 4 });

            URLGroup group = Assert.Single(groups!);
            Assert.Equal(server.URL + "/usa/PacksCM/Look.zip", group.usaURL);
            Assert.Null(group.europeURL);
            Assert.Equal(server.URL + "/asia/PacksCM/Look.zip", group.asiaURL);
            Assert.Null(group.australiaURL);
        }

        [Fact]
        public async Task XmlJobPutsTheFilesIntoResourceDirAndSkipsThemTheSecondTime()
        {
            server.files["/xml/nitrate.xml"] = Encoding.UTF8.GetBytes("<nitrate/>");
            server.files["/xml/cinematch.xml"] = Encoding.UTF8.GetBytes("<cinematch/>");
            // One bucket and two XML paths give two groups, one per file.
            server.reply = "<response><url_list><Server><bucket server_id=\"2\" domain=\"" + server.URL + "\"/></Server>"
                + "<xml_path><nitrate path=\"/xml/nitrate.xml\"/><cinematch path=\"/xml/cinematch.xml\"/></xml_path>"
                + "</url_list></response>";

            List<URLGroup>? groups = null;
            var xmlDownloader = new XMLDownloader { downloadSucceded = downloads => groups = downloads };
            await xmlDownloader.GetXMLXML();
            Assert.Equal(2, groups!.Count);

            var installed = new TaskCompletionSource();
            DownloaderUntilDone(installed).StartXMLDownload(groups, 2);
            await installed.Task.WaitAsync(TimeSpan.FromSeconds(10));

            string resourceDir = SharedData.Instance.ResourceDir;
            Assert.Equal("<nitrate/>", File.ReadAllText(resourceDir + "nitrate.xml"));
            Assert.Equal("<cinematch/>", File.ReadAllText(resourceDir + "cinematch.xml"));

            // With the server's files removed, the second run must find both files present and
            // report completion before StartXMLDownload returns, since the task is checked without
            // waiting.
            server.files.Clear();
            var skipped = new TaskCompletionSource();
            DownloaderUntilDone(skipped).StartXMLDownload(groups, 2);
            Assert.True(skipped.Task.IsCompletedSuccessfully);

            // Calling DoDownload directly fetches the file even though it exists and overwrites
            // the copy on disk.
            server.files["/xml/nitrate.xml"] = Encoding.UTF8.GetBytes("<nitrate version=\"2\"/>");
            var replaced = new TaskCompletionSource();
            await DownloaderUntilDone(replaced).DoDownload(groups[0].GetServerURL(2)!, true);
            await replaced.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("<nitrate version=\"2\"/>", File.ReadAllText(resourceDir + "nitrate.xml"));
        }

        [Fact]
        public async Task XmlThatCannotBeInstalledFailsTheDownload()
        {
            server.files["/xml/nitrate.xml"] = Encoding.UTF8.GetBytes("<nitrate/>");
            // Removing the resource folder makes writing the file fail, which must be reported as
            // a failed download.
            Directory.Delete(SharedData.Instance.ResourceDir);
            string? failure = null;
            var downloader = new Downloader { downloadFailed = message => failure = message };

            await downloader.DoDownload(server.URL + "/xml/nitrate.xml", true);

            Assert.Equal("Download failed.", failure);
        }

        [Fact]
        public async Task ReplyWithoutEntriesFailsWithInvalidData()
        {
            // A reply whose url list has no entries must fail with the invalid-data message and
            // never call the success callback.
            server.reply = "<response><url_list></url_list></response>";
            string? failure = null;
            bool succeeded = false;
            var xmlDownloader = new XMLDownloader
            {
                downloadFailed = message => failure = message,
                downloadSucceded = downloads => succeeded = true
            };

            await xmlDownloader.GetProfileXMLs(new List<int> { 12 });

            Assert.Equal("Failed due to invalid data from server.", failure);
            Assert.False(succeeded);
        }

        [Fact]
        public async Task DownloadFailsForAnAddressWithoutAPlainFileName()
        {
            string? failure = null;
            var downloader = new Downloader { downloadFailed = message => failure = message };

            // The path ends in .., so it has no plain file name to save under.
            await downloader.DoDownload(server.URL + "/ProfilesFC/..", false);

            Assert.Equal("Download failed.", failure);
        }

        [Fact]
        public async Task ProfileThatIsNotAZipFailsToUnpack()
        {
            server.files["/ProfilesFC/Broken.zip"] = Encoding.UTF8.GetBytes("not a zip");
            string? failure = null;
            var downloader = new Downloader { downloadFailed = message => failure = message };

            await downloader.DoDownload(server.URL + "/ProfilesFC/Broken.zip", false);

            Assert.Equal("Failed to unpack camera profile.", failure);
        }

        /// <summary>
        /// Only Europe and Asia are set, so server 3 gets Asia and every other ID gets the Europe
        /// address, the first one present.
        /// </summary>
        [Fact]
        public void GetServerURLFallsBackToTheFirstAddressPresent()
        {
            var group = new URLGroup { europeURL = "eu", asiaURL = "asia" };

            Assert.Equal("eu", group.GetServerURL(2));
            Assert.Equal("asia", group.GetServerURL(3));
            Assert.Equal("eu", group.GetServerURL(1));
            Assert.Equal("eu", group.GetServerURL(4));
        }
    }
}
