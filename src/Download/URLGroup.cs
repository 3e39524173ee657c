/*
 * Holds up to four regional mirror URLs of one file and resolves which one to use for a given
 * server ID.
 */
using System;

namespace QuaviNo.Download
{
    public class URLGroup
    {
        public string? usaURL;       //server id 1
        public string? europeURL;    //server id 2
        public string? asiaURL;      //server id 3
        public string? australiaURL; //server id 4

        public URLGroup()
        {
            usaURL = null;
            europeURL = null;
            asiaURL = null;
            australiaURL = null;
        }

        /// <summary>
        /// Returns the URL for the preferred ID if it is set; otherwise it falls back in the fixed
        /// order usa, europe, asia, australia. For example, ID 3 with asiaURL and usaURL null but
        /// europeURL set gives europeURL. An ID outside 1 to 4 goes straight to the fallback, and
        /// all four null gives null.
        /// </summary>
        public string? GetServerURL(int preferedServerID)
        {
            string? url = null;

            if (preferedServerID == 1)
            {
                url = usaURL;
            }
            else if (preferedServerID == 2)
            {
                url = europeURL;
            }
            else if (preferedServerID == 3)
            {
                url = asiaURL;
            }
            else if (preferedServerID == 4)
            {
                url = australiaURL;
            }

            if (url == null)
            {
                url = usaURL;
            }

            if (url == null)
            {
                url = europeURL;
            }

            if (url == null)
            {
                url = asiaURL;
            }

            if (url == null)
            {
                url = australiaURL;
            }
            return url;
        }

        /// <summary>
        /// Performs an ordinal, case-sensitive match of url against each non-null field. Downloader
        /// uses it to recognise a running download by its exact URL.
        /// </summary>
        public bool URLInGroup(string url)
        {
            if (usaURL != null && usaURL.Equals(url, StringComparison.Ordinal))
            {
                return true;
            }
            if (europeURL != null && europeURL.Equals(url, StringComparison.Ordinal))
            {
                return true;
            }
            if (asiaURL != null && asiaURL.Equals(url, StringComparison.Ordinal))
            {
                return true;
            }
            if (australiaURL != null && australiaURL.Equals(url, StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }
    }
}
