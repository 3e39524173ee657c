/*
 * Checks WebActivation's reply-parsing helpers and the info job, which loads the licence file for
 * the GetUser methods.
 */
using System.IO;
using Xunit;

namespace QuaviNo.Tests
{
    /// <summary>
    /// Joins the SharedData collection because the info test changes MonkeyDir on the singleton.
    /// </summary>
    [Collection("SharedData")]
    public class WebActivationTests
    {
        /// <summary>
        /// Covers the first of two elements, a missing element, an empty one, and one without a
        /// closing tag.
        /// </summary>
        [Fact]
        public void GetXmlElementContentsReadsTheFirstElementOrGivesEmpty()
        {
            Assert.Equal("A1", WebActivation.GetXmlElementContents("key", "<r><key>A1</key><key>B2</key></r>"));
            Assert.Equal("", WebActivation.GetXmlElementContents("error", "<r><key>A1</key></r>"));
            Assert.Equal("", WebActivation.GetXmlElementContents("error", "<r><error></error></r>"));
            Assert.Equal("", WebActivation.GetXmlElementContents("error", "<r><error>no end</r>"));
        }

        [Fact]
        public void GetSoftwareIdCutsTheTagAtItsMark()
        {
            Assert.Equal("nuke", WebActivation.GetSoftwareId("nuke»2"));
            Assert.Equal("resolve", WebActivation.GetSoftwareId("resolve"));
        }

        /// <summary>
        /// GatherInfo must return false before the licence file exists. The file is then written
        /// from the shared test reply, under a name built from the plugin name, and read back field
        /// by field.
        /// </summary>
        [Fact]
        public void InfoJobReadsTheLicenceFile()
        {
            string monkeyDir = Directory.CreateTempSubdirectory("quavino").FullName;
            SharedData.Instance.MonkeyDir = monkeyDir;
            WebActivation activation = WebActivation.Instance;

            Assert.False(activation.GatherInfo());

            FKVFile record = FKVFile.InitWithResponse(FKVFileTests.Response);
            record.isAddonValidated = true;
            File.WriteAllText(Path.Combine(monkeyDir, "QuaviNo.fkv"), record.ToString());

            Assert.True(activation.GatherInfo());
            Assert.Equal("Jane Doe", activation.GetUserName());
            Assert.Equal("Acme", activation.GetUserCompany());
            Assert.Equal("nuke", activation.GetUserLicenseType());
            Assert.Equal("PAY-77", activation.GetUserPaymentID());
            Assert.Equal("Grain Pack", activation.GetUserAddons());

            Directory.Delete(monkeyDir, true);
        }
    }
}
