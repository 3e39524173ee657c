/*
 * Checks the hex form of the MAC addresses against the decimal form it is built from.
 */
using System;
using System.Linq;
using QuaviNo.Download;
using Xunit;

namespace QuaviNo.Tests
{
    public class SharedDataTests
    {
        [Fact]
        public void MacJobShowsTheDownloaderAddressesInHex()
        {
            string[] hex = SharedData.GetMacAddressesHex().Split('^');
            string[] decimalDigits = Downloader.GetMacAddresses().Split('^');

            Assert.Equal(decimalDigits.Length, hex.Length);
            for (int i = 0; i < hex.Length; i++)
            {
                Assert.Matches("^[0-9A-F]{12}$", hex[i]);
                // Turns each hex pair back into a three-digit decimal byte, so 0A gives 010.
                Assert.Equal(decimalDigits[i], string.Concat(Convert.FromHexString(hex[i]).Select(b => b.ToString("000"))));
            }
        }
    }
}
