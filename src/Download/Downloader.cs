/*
 * Fetches files over HTTP into the temp folder and installs them. Zipped profiles are unpacked,
 * flattened and moved into a folder under MonkeyDir, while XML files are moved into ResourceDir.
 * StartXMLDownload and StartProfileDownload pick one URL per group for the chosen server and
 * launch DoDownload without awaiting it, so several downloads run at once and share
 * DownloadInfoArray. Each entry reports progress through ReportProgress, which averages all
 * entries. When a download is installed, it checks whether every tracked entry is complete before
 * raising the completion callbacks; failures raise downloadFailed with a short message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;


namespace QuaviNo.Download
{
    public class Downloader
    {
        /// <summary>
        /// One client is shared by every instance and every call, so all downloads reuse the same
        /// connection pool.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Receives the averaged progress of all tracked downloads, as computed by
        /// GetTotalProgress, each time any one of them reports.
        /// </summary>
        public delegate void ProgressUpdater(double value);
        public ProgressUpdater? progressUpdater = null;

        public delegate void DownloadFailed(string message);
        public DownloadFailed? downloadFailed = null;

        /// <summary>
        /// downloadComplete is raised only for profiles, and then before installComplete; an XML
        /// download raises installComplete alone.
        /// </summary>
        public Action? downloadComplete = null;
        public Action? installComplete = null;

        public bool XMLcomplete = false;
#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// Every download started by DoDownload is added here and stays until StartProfileDownload
        /// cancels it. Completion checks and progress averaging both run over the whole list,
        /// finished entries included.
        /// </summary>
        private List<DownloadInfo> DownloadInfoArray { get; set; }
#pragma warning restore IDE1006 // Naming Styles

        public Downloader()
        {
            DownloadInfoArray = new List<DownloadInfo>();
        }

        /// <summary>
        /// Starts one download per group whose URL for serverID is non-null and that SharedData
        /// reports as needing an update. If nothing is started, installComplete is raised at once
        /// so that callers waiting on it still proceed.
        /// </summary>
        public void StartXMLDownload(List<URLGroup> downloads, int serverID)
        {
            SharedData shared = SharedData.Instance;

            bool didWork = false;

            foreach (var group in downloads)
            {
                string? url = group.GetServerURL(serverID);
                if (url != null)
                {
                    if (!shared.CheckXMLNeedsUpdating(url))
                    {
                        Serilog.Log.Logger.Information("Skipping XML, already up to date: {0}", url);
                        continue;
                    }

                    didWork = true;
                    Serilog.Log.Logger.Information("Downloading XML: {0}", url);
                    // The task is discarded, so this loop returns before any file arrives;
                    // completion and failure are reported later through the callbacks.
                    _ = DoDownload(url, true);
                }
            }

            if (!didWork)
            {
                installComplete?.Invoke();
            }
        }

        /// <summary>
        /// Reconciles a new set of profile groups with the downloads already tracked, then starts
        /// whatever remains.
        /// </summary>
        public void StartProfileDownload(List<URLGroup> downloads, int serverID)
        {
            Serilog.Log.Logger.Information("Setting up incoming downloads: " + downloads.Count);

            // Example: tracked entries A and B, and incoming groups holding A's URL and C. A
            // matches, so it keeps running and its group is dropped from the new list. B matches
            // nothing, so it is cancelled and removed. Only C is started below.
            if (DownloadInfoArray.Count > 0)
            {
                List<URLGroup> filteredDownloads = new List<URLGroup>();
                // Starts as a copy of every tracked entry; each match removes one, leaving only
                // the entries that no incoming group wants.
                List<DownloadInfo> stopDownloads = new List<DownloadInfo>(DownloadInfoArray);

                foreach (var item in downloads)
                {
                    bool hasOverlap = false;
                    foreach (var item2 in DownloadInfoArray)
                    {
                        // Matching checks all four regional URLs of the group, so a download
                        // started from another server still counts as overlapping.
                        if (item.URLInGroup(item2.url))
                        {
                            stopDownloads.Remove(item2);
                            hasOverlap = true;
                            break;
                        }
                    }
                    if (!hasOverlap)
                    {
                        filteredDownloads.Add(item);
                    }
                }

                downloads = filteredDownloads;

                foreach (var item in stopDownloads)
                {
                    // Cancelling makes the pending transfer in DoDownload throw
                    // OperationCanceledException, which DoDownload treats as a quiet exit.
                    // Removing the entry keeps it out of later completion checks and progress
                    // averages.
                    item.cancellationTokenSource.Cancel();
                    DownloadInfoArray.Remove(item);
                }
            }

            foreach (var item in downloads)
            {
                string? url = item.GetServerURL(serverID);
                if (url != null)
                {
                    Serilog.Log.Logger.Information("Starting for: " + url);
                    _ = DoDownload(url, false);
                }
            }
        }

        /// <summary>
        /// Derives the file name and install target from the URL, streams the file to the temp
        /// folder while reporting progress, then installs it. The entry is added to
        /// DownloadInfoArray before the transfer begins, so a peer's completion check counts this
        /// download as unfinished until it is installed.
        /// </summary>
        public async Task DoDownload(string url, bool isXML)
        {
            SharedData shared = SharedData.Instance;

            int filenameIndex = url.LastIndexOf("/", StringComparison.Ordinal) + 1;
            string dlFilename = url.Substring(filenameIndex, url.Length - filenameIndex);
            Serilog.Log.Logger.Information("Download filename: " + dlFilename);

            // Rejects names that carry directory parts or consist only of dots. Profiles also
            // check the name without its extension, because that name becomes a folder under
            // MonkeyDir.
            if (!IsPlainFileName(dlFilename) || (!isXML && !IsPlainFileName(Path.GetFileNameWithoutExtension(dlFilename))))
            {
                Serilog.Log.Logger.Error("Invalid download filename: " + dlFilename);
                downloadFailed?.Invoke("Download failed.");
                return;
            }

            string installPath = "";

            // Profiles go to a folder named after the zip without its extension, e.g. Style.zip
            // from a ProfilesFC URL goes to MonkeyDir\Profiles\Style. A profile URL containing
            // neither marker leaves installPath empty.
            if (!isXML)
            {
                if (url.Contains("ProfilesFC", StringComparison.Ordinal))
                {
                    installPath = shared.MonkeyDir + "\\Profiles\\" + Path.GetFileNameWithoutExtension(dlFilename);
                }
                else if (url.Contains("ProfilesCM", StringComparison.Ordinal))
                {
                    installPath = shared.MonkeyDir + "\\CMProfiles\\" + Path.GetFileNameWithoutExtension(dlFilename);
                }
            }
            else
            {
                // Plain concatenation, so ResourceDir must already end with a separator.
                installPath = shared.ResourceDir + dlFilename;
            }

            Serilog.Log.Logger.Information("Download install path: " + installPath);


            try
            {
                string tempPath = Path.GetTempPath();
                // The file is staged here and only moved into place once the transfer, and for
                // profiles the unpacking, succeed.
                var outputFileAddress = tempPath + dlFilename;

                Serilog.Log.Logger.Information("Download temp path: " + outputFileAddress);

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                DownloadInfo current = new DownloadInfo(url, dlFilename, installPath, cancellationTokenSource, isXML);
                // Subscribing before the transfer starts means every progress report from this
                // entry updates the aggregate.
                current.progressRefresh += ReportProgress;
                // Progress<T> posts each report to the synchronization context captured here, if
                // there is one. UpdateProgress and progressUpdater therefore run on that context
                // rather than on the download thread.
                var progressIndicator = new Progress<float>(current.UpdateProgress);
                DownloadInfoArray.Add(current);

                // The using declaration disposes the stream when the method leaves, including on
                // the cancel path that returns early.
                using var file = File.Create(outputFileAddress);
                try
                {
                    await client.DownloadAsync(url, file, progressIndicator, cancellationTokenSource.Token);
                    // Closed explicitly so the file handle is released before the file is unzipped
                    // or moved.
                    file.Close();
                    Serilog.Log.Logger.Information("Finished download");
                }
                catch (OperationCanceledException)
                {
                    Serilog.Log.Logger.Information("Download was canceled.");
                    // Cancellation ends silently: no failure callback is raised, and the code that
                    // cancelled also removes the entry from the list.
                    return;
                }

                try
                {
                    if (!isXML)
                    {
                        // isComplete is set only on a successful install. On failure,
                        // UnzipAndMoveProfile has already raised downloadFailed, and the entry
                        // stays incomplete. AreDownloadsFinished then returns false until the
                        // entry is removed.
                        if (UnzipAndMoveProfile(outputFileAddress, current.installPath))
                        {
                            current.isComplete = true;
                            if (AreDownloadsFinished())
                            {
                                downloadComplete?.Invoke();
                                Thread.Sleep(500); //prevents violent twitching if downloading very small files
                                installComplete?.Invoke();
                            }
                        }
                    }
                    else
                    {
                        // Overwrites any existing file at the install path.
                        File.Move(outputFileAddress, installPath, true);
                        current.isComplete = true;
                        // Permission errors are logged inside SetPermissionsForFile and do not
                        // fail the download.
                        SetPermissionsForFile(installPath);
                        if (AreDownloadsFinished())
                        {
                            installComplete?.Invoke();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception's Source is logged, not its message.
                    if (ex.Source != null)
                    {
                        Serilog.Log.Logger.Error(ex.Source);
                    }
                    downloadFailed?.Invoke("Download failed.");
                }
            }
            catch (Exception ex)
            {
                if (ex.Source != null)
                {
                    Serilog.Log.Logger.Error(ex.Source);
                }

                downloadFailed?.Invoke("Download failed.");
                return;
            }
        }

        /// <summary>
        /// Extracts the zip next to itself, flattens a wrapper folder that carries the zip's own
        /// name and deletes other subfolders. It then replaces installFolder with the result. On
        /// any error it raises downloadFailed and returns false.
        /// </summary>
        public bool UnzipAndMoveProfile(string zipFileAddress, string installFolder)
        {
            // Drops the last four characters, such as .zip: C:\Temp\Style.zip becomes
            // C:\Temp\Style.
            string extractionPath = zipFileAddress.Remove(zipFileAddress.Length - 4);

            try
            {
                // Passing true overwrites files left from an earlier extraction into the same
                // folder.
                ZipFile.ExtractToDirectory(zipFileAddress, extractionPath, true);

                // Identify the known inner folder that should be kept
                string knownFolderName = new DirectoryInfo(extractionPath).Name;

                // Example: Style.zip holds Style\a.xml and one other top folder. a.xml is moved up
                // to C:\Temp\Style\a.xml, the wrapper Style folder is removed, and the other
                // folder is deleted with its contents.
                foreach (string folder in Directory.EnumerateDirectories(extractionPath))
                {
                    if (new DirectoryInfo(folder).Name != knownFolderName)
                    {
                        // Remove folders that are not the main one, may have unwanted files beginning with ._ among other things
                        Directory.Delete(folder, true);
                    }
                    else
                    {
                        // Files within the known folder are collated one level higher
                        foreach (string filePath in Directory.EnumerateFiles(folder))
                        {
                            string filename = Path.GetFileName(filePath);
                            string destinationPath = Path.Combine(extractionPath, filename);
                            if (File.Exists(destinationPath))
                            {
                                File.Delete(destinationPath);
                            }
                            File.Move(filePath, destinationPath);
                        }
                        // This is a non-recursive delete. It throws if the wrapper folder still
                        // holds subfolders, and the catch below then reports an unpack failure.
                        Directory.Delete(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Source != null)
                {
                    Serilog.Log.Logger.Error(ex.Source);
                }
                downloadFailed?.Invoke("Failed to unpack camera profile.");
                return false;
            }

            try
            {
                // Removes a __MACOSX folder directly under the temp folder, if one exists.
                string rootName = Path.GetTempPath() + "__MACOSX\\";
                DirectoryInfo di = new DirectoryInfo(rootName);
                Serilog.Log.Logger.Information("Deleting: " + rootName);
                if (di.Exists)
                {
                    di.Delete(true);
                }

                Serilog.Log.Logger.Information("Unzipped files");

                Serilog.Log.Logger.Information(installFolder);
                DirectoryInfo d = new DirectoryInfo(installFolder);
                // The old install is deleted first because Directory.Move fails when the
                // destination already exists.
                if (d.Exists)
                {
                    Serilog.Log.Logger.Information("Deleting: " + d);
                    d.Delete(true);
                }

                // Directory.Move cannot move across volumes, so the path roots decide which route
                // is taken.
                if (!AreOnSameDrive(extractionPath, installFolder))
                {
                    // Specialized method to handle cross-drive moves
                    MoveDirectoryAcrossDrives(extractionPath, installFolder);
                }
                else
                {
                    // Use simple move if on the same drive
                    Directory.Move(extractionPath, installFolder);
                }

                SetPermissionsForFolder(installFolder);

                // Remove the original zip afterwards
                if (File.Exists(zipFileAddress))
                {
                    // The zip is deleted only after a successful install; on failure it stays in
                    // the temp folder.
                    File.Delete(zipFileAddress);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                {
                    Serilog.Log.Logger.Error(ex.ToString());
                }

                downloadFailed?.Invoke("Failed to install camera profile.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// True for a non-empty name with no directory component and at least one character that is
        /// not a dot. For example, Style.zip passes, while ..\x.zip, a/b and .. all fail.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name == Path.GetFileName(name)
                && name.Trim('.').Length > 0;
        }

        /// <summary>
        /// Compares path roots case-insensitively, so C:\ and c:\ count as the same drive.
        /// </summary>
        private static bool AreOnSameDrive(string path1, string path2)
        {
            string root1 = Path.GetPathRoot(path1);
            string root2 = Path.GetPathRoot(path2);
            return string.Equals(root1, root2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies only the files at the top level of sourceDir into the newly created destination,
        /// then deletes sourceDir with everything under it.
        /// </summary>
        private static void MoveDirectoryAcrossDrives(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, destFile);
            }
            Directory.Delete(sourceDir, true);
        }

        private void ReportProgress()
        {
            float progress = GetTotalProgress();
            progressUpdater?.Invoke(progress);
        }

        /// <summary>
        /// Averages the fractions of all tracked entries, finished ones included: 0.5 and 1.0 give
        /// 0.75. An empty list reports 1.
        /// </summary>
        private float GetTotalProgress()
        {
            if (DownloadInfoArray.Count < 1)
            {
                return 1; //Technically there's nothing to download
            }

            float progress = 0;
            foreach (var item in DownloadInfoArray)
            {
                progress += item.progress;
            }
            progress /= DownloadInfoArray.Count;

            return progress;
        }

        /// <summary>
        /// True when every tracked entry is complete, and also for an empty list.
        /// </summary>
        private bool AreDownloadsFinished()
        {
            foreach (var item in DownloadInfoArray)
            {
                if (!item.isComplete)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds an identifier string from the 6-byte physical addresses of Ethernet and Wi-Fi
        /// adapters, joined with ^. Throws if no adapter qualifies.
        /// </summary>
        public static string GetMacAddresses()
        {
            string macAddresses = "";
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx
                    || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit
                    || nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                {
                    byte[] bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    if (bytes.Length == 6)
                    {
                        // Each byte is written as three decimal digits, so an address starting
                        // 0A-1B starts 010027, and every address gives 18 digits.
                        string mac = string.Format("{0:000}{1:000}{2:000}{3:000}{4:000}{5:000}",
                                                   bytes[0],
                                                   bytes[1],
                                                   bytes[2],
                                                   bytes[3],
                                                   bytes[4],
                                                   bytes[5]);

                        Console.WriteLine("mac addr {0:X}{1:X}{2:X}{3:X}{4:X}{5:X}",
                            bytes[0],
                            bytes[1],
                            bytes[2],
                            bytes[3],
                            bytes[4],
                            bytes[5]);

                        if (macAddresses == "")
                        {
                            macAddresses = mac;
                        }
                        else
                        {
                            macAddresses = macAddresses + "^" + mac;
                        }
                    }
                }
            }

            if (macAddresses == "")
            {
                throw new Exception("Failed to find any mac addresses!");
            }

            return macAddresses;
        }

        /// <summary>
        /// Adds an Allow rule with ReadAndExecute for the Everyone account to the file's ACL. Any
        /// error, including a missing file, is logged and swallowed.
        /// </summary>
        public void SetPermissionsForFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Serilog.Log.Logger.Error("File does not exist, cannot set permissions.");
                    return;
                }

                // Create a FileInfo object for the specified path
                FileInfo fileInfo = new FileInfo(filePath);

                // Get the current access control list (ACL) of the file
                var fileSecurity = fileInfo.GetAccessControl();

                // Create an access rule for read access for all users
                var readAccessRule = new FileSystemAccessRule(
                    "Everyone", // Universal identifier for all users
                    FileSystemRights.ReadAndExecute, // Set up read access only
                    AccessControlType.Allow
                );

                // Add the access rule to the file's ACL
                fileSecurity.AddAccessRule(readAccessRule);

                // Apply the changes to the file
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error("Error setting permissions for file: " + ex.Message);
            }
        }

        /// <summary>
        /// Works like SetPermissionsForFile, but the rule is inheritable, so files and subfolders
        /// inside the folder receive it too.
        /// </summary>
        public void SetPermissionsForFolder(string folderPath)
        {
            try
            {
                // Check if folder exists
                if (!Directory.Exists(folderPath))
                {
                    Serilog.Log.Logger.Error("Directory does not exist, cannot set permissions.");
                    return;
                }

                // Create a DirectoryInfo object for the specified path
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);

                // Get the current access control list (ACL) of the directory
                var directorySecurity = dirInfo.GetAccessControl();

                // Create an access rule for read access for all users
                var readAccessRule = new FileSystemAccessRule(
                    "Everyone", // Universal identifier for all users
                    FileSystemRights.ReadAndExecute, // Set up read access only
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // Inheritable rights for contained objects
                    PropagationFlags.None, // Propagation flags
                    AccessControlType.Allow
                );

                // Add the access rule to the directory's ACL
                directorySecurity.AddAccessRule(readAccessRule);

                // Apply the changes to the directory
                dirInfo.SetAccessControl(directorySecurity);

                Serilog.Log.Logger.Information("Folder permissions set successfully.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error("Error setting permissions for folder: " + ex.Message);
            }
        }
    }
}
