/*
 * Asks the server for lists of downloadable files and turns each reply into URLGroup entries.
 * GetProfileXMLs, GetPackXMLs and GetXMLXML each set parserMode, start a fresh downloads list and
 * post a form request. ReadXML then parses each reply according to parserMode and appends to that
 * shared list. downloadFailed is raised on a connection error or when no group results; otherwise
 * downloadSucceded receives the list. parserMode and downloads are instance fields, so overlapping
 * requests on one instance would mix their state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;


namespace QuaviNo.Download
{
    internal class XMLDownloader
    {
        /// <summary>
        /// Shared by all instances.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public delegate void DownloadFailed(string message);
        public DownloadFailed? downloadFailed;

        /// <summary>
        /// Receives the list object the parser filled. A later request on this instance assigns a
        /// new list to the field instead of clearing this one.
        /// </summary>
        public delegate void DownloadSucceded(List<URLGroup> downloads);
        public DownloadSucceded? downloadSucceded;

        /// <summary>
        /// Replaced by a new list at the start of each request and appended to by ReadXML; null
        /// until the first request.
        /// </summary>
        private List<URLGroup>? downloads;

        private enum ParserMode
        {
            PROFILE,
            PACK,
            XML
        }

        /// <summary>
        /// Selects how ReadXML reads a reply; set before each request.
        /// </summary>
        private ParserMode? parserMode = null;

        /// <summary>
        /// Posts one request per profile ID and collects every reply into one list, so the success
        /// callback fires once with the groups for all IDs.
        /// </summary>
        public async Task GetProfileXMLs(List<int> profileIDs)
        {
            Serilog.Log.Logger.Information("Profile POST!");
            parserMode = ParserMode.PROFILE;
            downloads = new List<URLGroup>();

            foreach (int profileID in profileIDs)
            {
                string? responseString;

                try
                {
                    // Called inside the try, so a machine with no qualifying adapter, which makes
                    // GetMacAddresses throw, is reported as a connection failure.
                    string macAddress = Downloader.GetMacAddresses();

                    Serilog.Log.Logger.Information("hex MAC: " + macAddress);

                    var requestStrings = new Dictionary<string, string>
                        {
                            {"software_id", "3"},
                            {"version_number", "1"},
                            {"mac_address", macAddress},
                            {"event_name", "DOWNLOAD_PS"},
                            {"event_data", profileID.ToString()},
                            {"customer_name", "-_DLPS"}
                        };

                    var content = new FormUrlEncodedContent(requestStrings);

                    // PostAsync does not throw on an error status, so whatever body comes back is
                    // handed to ReadXML.
                    responseString = await (await client.PostAsync(SharedData.Instance.serverURL + "/Version.aspx", content)).Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    if (ex.Source != null)
                    {
                        Serilog.Log.Logger.Information(ex.Source);
                    }
                    downloadFailed?.Invoke("Failed to connect to server.");
                    // Returns without raising downloadSucceded, even if earlier IDs already
                    // produced groups.
                    return;
                }

                ReadXML(responseString);
                // The count covers all replies so far, so the loop stops only when nothing has
                // been collected yet or a bad reply made ReadXML clear the list. For example, with
                // IDs 5 and 6, where 5 yields two groups and 6 yields none, the loop completes and
                // the callback receives two groups.
                if (downloads.Count <= 0)
                {
                    return; // ReadXML has reported the failure
                }
            }

            // This holds whenever the loop finished with at least one ID. With an empty ID list,
            // no request is made and neither callback fires.
            if (downloads.Count > 0)
            {
                downloadSucceded?.Invoke(downloads);
            }
        }

        /// <summary>
        /// Follows the same flow as GetProfileXMLs, but posts only the event name and pack ID to a
        /// different endpoint and parses replies in PACK mode.
        /// </summary>
        public async Task GetPackXMLs(List<int> packIDs)
        {
            Serilog.Log.Logger.Information("Pack POST!");
            parserMode = ParserMode.PACK;
            downloads = new List<URLGroup>();

            foreach (int packID in packIDs)
            {
                string? responseString;

                try
                {
                    var requestStrings = new Dictionary<string, string>
                        {
                            {"event_name", "PACK_DOWNLOAD"},
                            {"event_data", packID.ToString()}
                        };

                    var content = new FormUrlEncodedContent(requestStrings);

                    responseString = await (await client.PostAsync(SharedData.Instance.serverURL + "/Activate/Info", content)).Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    if (ex.Source != null)
                    {
                        Serilog.Log.Logger.Information(ex.Source);
                    }
                    downloadFailed?.Invoke("Failed to connect to server.");
                    return;
                }

                ReadXML(responseString);
                if (downloads.Count <= 0)
                {
                    return; // ReadXML has reported the failure
                }
            }

            if (downloads.Count > 0)
            {
                downloadSucceded?.Invoke(downloads);
            }
        }

        /// <summary>
        /// Makes a single request for the list of XML files. ReadXML reports failure when no group
        /// results, so only success is raised here.
        /// </summary>
        public async Task GetXMLXML()
        {
            Serilog.Log.Logger.Information("XML POST!");
            parserMode = ParserMode.XML;
            downloads = new List<URLGroup>();

            string? responseString;

            try
            {
                var requestStrings = new Dictionary<string, string>
                {
                    {"event_name", "XML_DOWNLOAD"}
                };

                var content = new FormUrlEncodedContent(requestStrings);

                responseString = await (await client.PostAsync(SharedData.Instance.serverURL + "/Activate/Info", content)).Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                if (ex.Source != null)
                {
                    Serilog.Log.Logger.Information(ex.Source);
                }
                Serilog.Log.Logger.Information("Failed to connect to server.");
                downloadFailed?.Invoke("Failed to connect to server.");
                return;
            }

            ReadXML(responseString);

            if (downloads.Count > 0)
            {
                Serilog.Log.Logger.Information("Server returned {0} XML links", downloads.Count);
                downloadSucceded?.Invoke(downloads);
            }
        }

        /// <summary>
        /// Parses a reply whose root holds a url_list element and appends groups to downloads
        /// according to parserMode. A missing url_list or a missing attribute makes the
        /// null-forgiving accesses throw; the catch then clears the list, discarding groups from
        /// earlier replies too. Relies on a Get method having set parserMode and downloads first.
        /// </summary>
        public void ReadXML(string xml)
        {
            Serilog.Log.Logger.Information("Parsing XML: " + xml);

            try
            {
                // Only the direct children of url_list are examined; their local names select the
                // branch below.
                var root = XDocument.Parse(xml).Root!.Element("url_list")!.Elements();

                switch (parserMode)
                {
                    case ParserMode.PROFILE:
                        {
                            // Adds one group per ProfilesFC or ProfilesCM element, filling its
                            // regional fields from the url children by server_id; IDs other than 1
                            // to 4 are ignored. A group is added even when no url child matches,
                            // leaving all four fields null.
                            foreach (var element in root)
                            {
                                if (element.Name.LocalName.Equals("ProfilesFC", StringComparison.Ordinal)
                                    || element.Name.LocalName.Equals("ProfilesCM", StringComparison.Ordinal))
                                {
                                    var group = new URLGroup();

                                    foreach (var url in element.Elements("url"))
                                    {
                                        var serverID = url.Attribute("server_id")!.Value;
                                        var serverUrl = url.Attribute("url")!.Value;

                                        if (serverID == "1")
                                        {
                                            group.usaURL = serverUrl;
                                        }
                                        else if (serverID == "2")
                                        {
                                            group.europeURL = serverUrl;
                                        }
                                        else if (serverID == "3")
                                        {
                                            group.asiaURL = serverUrl;
                                        }
                                        else if (serverID == "4")
                                        {
                                            group.australiaURL = serverUrl;
                                        }
                                    }

                                    downloads!.Add(group);
                                }
                            }
                            break;
                        }
                    case ParserMode.PACK:
                        {
                            // Bucket domains persist across elements, so a Server element must
                            // come before the PackFC or PackCM elements that use it. A pack
                            // element read earlier yields groups with no URLs.
                            string buckUSA = "";
                            string buckEU = "";
                            string buckASIA = "";
                            string buckAUS = "";

                            foreach (var element in root)
                            {
                                if (element.Name.LocalName.Equals("Server", StringComparison.Ordinal))
                                {
                                    //Find bucket servers
                                    foreach (var domain in element.Elements("bucket"))
                                    {
                                        var serverID = domain.Attribute("server_id")!.Value;
                                        var serverUrl = domain.Attribute("domain")!.Value;

                                        // Empty id or domain values are skipped, keeping any
                                        // domain already set for that region.
                                        if (!string.IsNullOrEmpty(serverID) && !string.IsNullOrEmpty(serverUrl))
                                        {
                                            if (serverID == "1")
                                            {
                                                buckUSA = serverUrl;
                                            }
                                            else if (serverID == "2")
                                            {
                                                buckEU = serverUrl;
                                            }
                                            else if (serverID == "3")
                                            {
                                                buckASIA = serverUrl;
                                            }
                                            else if (serverID == "4")
                                            {
                                                buckAUS = serverUrl;
                                            }
                                        }
                                    }
                                }
                                else if (element.Name.LocalName.Equals("PackFC", StringComparison.Ordinal)
                                      || element.Name.LocalName.Equals("PackCM", StringComparison.Ordinal))
                                {
                                    foreach (var child in element.Elements("style"))
                                    {
                                        var tempGroup = new URLGroup();

                                        // Each style's base_path is appended to every known bucket
                                        // domain: domain b1/ and base_path p/Style.zip give
                                        // b1/p/Style.zip for that region.
                                        var basePath = child.Attribute("base_path")!.Value;

                                        if (!string.IsNullOrEmpty(basePath))
                                        {
                                            if (!string.IsNullOrEmpty(buckUSA))
                                            {
                                                tempGroup.usaURL = buckUSA + basePath;
                                            }
                                            if (!string.IsNullOrEmpty(buckEU))
                                            {
                                                tempGroup.europeURL = buckEU + basePath;
                                            }
                                            if (!string.IsNullOrEmpty(buckASIA))
                                            {
                                                tempGroup.asiaURL = buckASIA + basePath;
                                            }
                                            if (!string.IsNullOrEmpty(buckAUS))
                                            {
                                                tempGroup.australiaURL = buckAUS + basePath;
                                            }
                                        }

                                        // Added even when base_path is empty. All four URLs then
                                        // stay null, GetServerURL returns null, and Downloader
                                        // skips the group.
                                        downloads!.Add(tempGroup);
                                    }
                                }
                            }
                            break;
                        }
                    case ParserMode.XML:
                        {
                            // Uses the same bucket handling as PACK mode, with the same rule that
                            // the Server element must come first.
                            string buckUSA = "";
                            string buckEU = "";
                            string buckASIA = "";
                            string buckAUS = "";

                            foreach (var element in root)
                            {
                                if (element.Name.LocalName.Equals("Server", StringComparison.Ordinal))
                                {
                                    //Find bucket servers
                                    foreach (var domain in element.Elements("bucket"))
                                    {
                                        var serverID = domain.Attribute("server_id")!.Value;
                                        var serverUrl = domain.Attribute("domain")!.Value;

                                        if (!string.IsNullOrEmpty(serverID) && !string.IsNullOrEmpty(serverUrl))
                                        {
                                            if (serverID == "1")
                                            {
                                                buckUSA = serverUrl;
                                            }
                                            else if (serverID == "2")
                                            {
                                                buckEU = serverUrl;
                                            }
                                            else if (serverID == "3")
                                            {
                                                buckASIA = serverUrl;
                                            }
                                            else if (serverID == "4")
                                            {
                                                buckAUS = serverUrl;
                                            }
                                        }
                                    }
                                }
                                else if (element.Name.LocalName.Equals("xml_path", StringComparison.Ordinal))
                                {
                                    // Union yields nitrate children before cinematch children and
                                    // drops repeats. Distinct XElement nodes never compare equal,
                                    // so each child yields one group.
                                    foreach (var child in element.Elements("nitrate").Union(element.Elements("cinematch")))
                                    {
                                        var tempGroup = new URLGroup();

                                        // path takes the place that base_path has in PACK mode.
                                        var path = child.Attribute("path")!.Value;

                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            if (!string.IsNullOrEmpty(buckUSA))
                                            {
                                                tempGroup.usaURL = buckUSA + path;
                                            }
                                            if (!string.IsNullOrEmpty(buckEU))
                                            {
                                                tempGroup.europeURL = buckEU + path;
                                            }
                                            if (!string.IsNullOrEmpty(buckASIA))
                                            {
                                                tempGroup.asiaURL = buckASIA + path;
                                            }
                                            if (!string.IsNullOrEmpty(buckAUS))
                                            {
                                                tempGroup.australiaURL = buckAUS + path;
                                            }
                                        }

                                        downloads!.Add(tempGroup);
                                    }
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error("Invalid data recieved from server: " + xml + " " + ex);
                downloads!.Clear(); // one bad reply fails the whole job
            }

            Serilog.Log.Logger.Information("XML parser found " + downloads!.Count + " downloads");

            // Checks the accumulated list, so a reply that adds nothing fails only if no earlier
            // reply in the same request produced groups.
            if (downloads.Count <= 0)
            {
                downloadFailed?.Invoke("Failed due to invalid data from server.");
            }
        }
    }
}
