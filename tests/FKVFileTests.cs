/*
 * Checks how FKVFile reads a server reply, writes its file text and reads it back, and compares
 * two records.
 */
using Xunit;

namespace QuaviNo.Tests
{
    public class FKVFileTests
    {
        /// <summary>
        /// The message holds eight fields separated by RMS, with one extra token before them and
        /// one after; the key and addon parts sit in their own elements. It is internal so
        /// WebActivationTests can write a licence file from it.
        /// </summary>
        internal const string Response =
            "<response><key>ABCD1234EFGH5678</key>" +
            "<message>a2730f87d668c0a055a Jane Doe RMS Acme RMS win RMS 10.0.19045 RMS nuke»2 RMS 14.0v5 RMS 010002003004005006 RMS PAY-77 z090sfdu0sd0f </message>" +
            "<addon_key>ADDON00000000001</addon_key><addon_message>Grain Pack</addon_message></response>";

        /// <summary>
        /// The software ID is the software tag cut at its » mark, and a full reply reads as locked.
        /// </summary>
        [Fact]
        public void InitWithResponseReadsTheEightFieldsWithoutTheMarkers()
        {
            FKVFile fkv = FKVFile.InitWithResponse(Response);

            Assert.Equal("ABCD1234EFGH5678", fkv.key);
            Assert.Equal("Jane Doe", fkv.name);
            Assert.Equal("Acme", fkv.company);
            Assert.Equal("win", fkv.platformTag);
            Assert.Equal("10.0.19045", fkv.platformVersion);
            Assert.Equal("nuke»2", fkv.softwareTag);
            Assert.Equal("nuke", fkv.softwareId);
            Assert.Equal("14.0v5", fkv.softwareVersion);
            Assert.Equal("010002003004005006", fkv.macAddresses);
            Assert.Equal("PAY-77", fkv.paymentId);
            Assert.True(fkv.locked);
            Assert.Equal("ADDON00000000001", fkv.addon_key);
            Assert.Equal("Grain Pack", fkv.addons);
        }

        /// <summary>
        /// With only three fields, the name and software tag stay null and locked is false, while
        /// the key and addon elements are still read.
        /// </summary>
        [Fact]
        public void InitWithResponseWithFewerThanEightFieldsStillReadsKeyAndAddons()
        {
            FKVFile fkv = FKVFile.InitWithResponse(
                "<key>K1</key><message>Jane RMS Acme RMS win</message><addon_key>AK</addon_key><addon_message>AM</addon_message>");

            Assert.Null(fkv.name);
            Assert.Null(fkv.softwareTag);
            Assert.False(fkv.locked);
            Assert.Equal("K1", fkv.key);
            Assert.Equal("AK", fkv.addon_key);
            Assert.Equal("AM", fkv.addons);
        }

        /// <summary>
        /// Round-trips a record through its file text; a seven-character MAC value reads back as
        /// locked and a six-character one does not.
        /// </summary>
        [Theory]
        [InlineData("0100020", true)]
        [InlineData("010002", false)]
        public void FileTextReadsBackEqualAndLockedFollowsTheMacLength(string macAddresses, bool locked)
        {
            FKVFile original = FKVFile.InitWithResponse(Response.Replace("010002003004005006", macAddresses));
            original.isAddonValidated = true;

            FKVFile read = FKVFile.InitWithFileContents(original.ToString());

            Assert.True(original.Equals(read));
            Assert.Equal(locked, read.locked);
        }

        /// <summary>
        /// Records that differ only in their addons are equal until either side is addon-validated,
        /// and the check gives the same result in both directions.
        /// </summary>
        [Fact]
        public void EqualsComparesAddonsOnlyWhenOneSideIsAddonValidated()
        {
            FKVFile record = FKVFile.InitWithResponse(Response);
            FKVFile other = FKVFile.InitWithResponse(Response.Replace("Grain Pack", "Film Pack"));

            Assert.True(record.Equals(other));

            other.isAddonValidated = true;
            Assert.False(record.Equals(other));
            Assert.False(other.Equals(record));
        }
    }
}
