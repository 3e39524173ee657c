/**
 * Class to manage FKV data
 */

using System;
using System.IO;

namespace QuaviNo
{
    public class FKVFile
    {
        public string filePath;
        public string paymentId;		// For identifying this validation w/ZENLANIX
        public string name;				// Name of the license owner
        public string company;			// Company of the license owner
        public string platformTag;      // Platform id, ex: "mac"
        public string platformVersion;	// Platform version, ex: "OSX-10.14.4"
        public string softwareTag;      // Software id, ex: "nuke»2"
        public string softwareId;	    // Software id without platform, ex: "nuke"
        public string softwareVersion;  // Software version, ex: "10.0v3"
        public string macAddresses;     // mac addresses for validating locked plugin
        public string key;				// 16 char FCL key from ZENLANIX
        public string addons;           // Addon message - might be empty
        public string addon_key;        // 16 character addon CPU ID specific key
        public bool locked;             // Either no addons, or addons with Mac id's

        public bool isValidated = false;
        public bool isAddonValidated = false;

        /// <summary>
        /// Instances come only from the two Init factories, which fill the fields from server or
        /// file text.
        /// </summary>
        private FKVFile() { }

        /**
         * Initialize FKVFile response from the World
         * @param response Response sent back from ZENLANIX World
         * @return FKVFile object containing the parsed data (not necessarily valid)
         */
        public static FKVFile InitWithResponse(string response)
        {
            FKVFile instance = new()
            {
                key = WebActivation.GetXmlElementContents("key", response)
            };

            // The message element carries the record fields separated by " RMS "; the two marker
            // strings are removed first, and empty pieces are discarded, so an empty field would
            // shift the later positions.
            string[] msgTokens = WebActivation.GetXmlElementContents("message", response)
                            .Replace("a2730f87d668c0a055a ", "")
                            .Replace(" z090sfdu0sd0f ", "")
                            .Split(new string[] { " RMS " }, StringSplitOptions.RemoveEmptyEntries);

            // Fewer than eight fields leaves the record fields null and locked false; key and the
            // addon values are still set.
            if (msgTokens.Length >= 8)
            {
                instance.name = msgTokens[0];
                instance.company = msgTokens[1];
                instance.platformTag = msgTokens[2];
                instance.platformVersion = msgTokens[3];
                instance.softwareTag = msgTokens[4];
                instance.softwareVersion = msgTokens[5];
                instance.macAddresses = msgTokens[6];
                instance.paymentId = msgTokens[7];
                // A parsed server reply is always treated as locked, whereas a file-based record
                // decides from its mac addresses.
                instance.locked = true;
                instance.softwareId = WebActivation.GetSoftwareId(instance.softwareTag);
            }

            instance.addon_key = WebActivation.GetXmlElementContents("addon_key", response);
            instance.addons = WebActivation.GetXmlElementContents("addon_message", response);

            return instance;
        }

        /**
         * Initialize FKVFile object by parsing a string of contents
         * @param fileContents (string of) text from a file
         * @return FKVFile object containing the parsed data (not neccessarily valid)
         */
        public static FKVFile InitWithFileContents(string fileContents)
        {

            FKVFile instance = new()
            {
                name = WebActivation.GetXmlElementContents("name", fileContents),
                company = WebActivation.GetXmlElementContents("company", fileContents),
                platformTag = WebActivation.GetXmlElementContents("platform_id", fileContents),
                platformVersion = WebActivation.GetXmlElementContents("platform_version", fileContents),
                softwareTag = WebActivation.GetXmlElementContents("software_id", fileContents),
                softwareVersion = WebActivation.GetXmlElementContents("software_version", fileContents),
                macAddresses = WebActivation.GetXmlElementContents("mac_address", fileContents),
                paymentId = WebActivation.GetXmlElementContents("notification", fileContents),
                key = WebActivation.GetXmlElementContents("key", fileContents),
            };

            // More than six characters of mac addresses counts as locked; shorter or empty means
            // unlocked.
            instance.locked = instance.macAddresses.Length > 6;
            instance.softwareId = WebActivation.GetSoftwareId(instance.softwareTag);
            instance.addon_key = WebActivation.GetXmlElementContents("addon_key", fileContents);
            // The file uses the element name addons, matching ToString, while the server reply
            // uses addon_message.
            instance.addons = WebActivation.GetXmlElementContents("addons", fileContents);

            return instance;
        }

        /**
         * Sets file path 
         * @param filePath Path to file
         */
        public void SetFilePath(string filePath)
        {
            this.filePath = filePath;
        }

        /**
         * Check if two FKVFiles are equal
         * @param obj FKVFile to compare against
         * @return bool if they are the same or not
         */
        public override bool Equals(object? obj)
        {
            FKVFile? other = obj as FKVFile;

            // Any non-FKVFile or null compares unequal.
            if (other == null)
            {
                return false;
            }

            // Every field is compared ordinally, and a null field on this side throws, so both
            // objects need all fields filled, as InitWithFileContents gives when the lookups
            // return strings.
            bool isEqual = this.paymentId.Equals(other.paymentId, StringComparison.Ordinal);
            isEqual = isEqual && this.name.Equals(other.name, StringComparison.Ordinal);
            isEqual = isEqual && this.company.Equals(other.company, StringComparison.Ordinal);
            isEqual = isEqual && this.platformTag.Equals(other.platformTag, StringComparison.Ordinal);
            isEqual = isEqual && this.platformVersion.Equals(other.platformVersion, StringComparison.Ordinal);
            isEqual = isEqual && this.softwareTag.Equals(other.softwareTag, StringComparison.Ordinal);
            isEqual = isEqual && this.softwareId.Equals(other.softwareId, StringComparison.Ordinal);
            isEqual = isEqual && this.softwareVersion.Equals(other.softwareVersion, StringComparison.Ordinal);
            isEqual = isEqual && this.macAddresses.Equals(other.macAddresses, StringComparison.Ordinal);
            isEqual = isEqual && this.key.Equals(other.key, StringComparison.Ordinal);

            // respect addon equality only when at least one member is validated
            if (this.isAddonValidated)
            {
                isEqual = isEqual && this.addons.Equals(other.addons, StringComparison.Ordinal);
                isEqual = isEqual && this.addon_key.Equals(other.addon_key, StringComparison.Ordinal);
            }
            else if (other.isAddonValidated)
            {
                isEqual = isEqual && other.addons.Equals(this.addons, StringComparison.Ordinal);
                isEqual = isEqual && other.addon_key.Equals(this.addon_key, StringComparison.Ordinal);
            }

            return isEqual;
        }

        /**
         * Gets custom serialized string
         * @return Serialized string
         */
        public override string ToString()
        {
            // The tag names match those read by InitWithFileContents, so writing this string and
            // reading it back restores the same fields; paymentId is stored under notification.
            string s = string.Format(
                "<name>{0}</name>\n" +
                "<company>{1}</company>\n" +
                "<platform_id>{2}</platform_id>\n" +
                "<platform_version>{3}</platform_version>\n" +
                "<software_id>{4}</software_id>\n" +
                "<software_version>{5}</software_version>\n" +
                "<notification>{6}</notification>\n" +
                "<mac_address>{7}</mac_address>\n" +
                "<key>{8}</key>",
                this.name, this.company, this.platformTag, this.platformVersion,
                this.softwareTag, this.softwareVersion, this.paymentId,
                this.macAddresses, this.key);

            // Addon data is written only once validated, so a file from an unvalidated record
            // reloads with whatever the lookups return for the missing addon elements.
            if (this.isAddonValidated)
            {
                s += string.Format("\n" +
                "<addons>{0}</addons>\n" +
                "<addon_key>{1}</addon_key>",
                this.addons, this.addon_key);
            }

            return s;
        }
    }
}
