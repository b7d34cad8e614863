/*
 * Checks Initialise's validation: empty settings give one message line per problem, a non-HTTP URL
 * is refused, and complete settings pass with an empty message.
 */
using WelraRix.Eftpos.Base;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Initialise_ListsEveryMissingOrInvalidSetting_AndPassesCompleteSettings()
        {
            var empty = new PayXCloudLinkController("", new EftposControllerBase.SettingsObj());
            Assert.False(empty.Initialise(out string errorMsg));
            // With empty settings and an empty URL there are eight problems, each on its own line.
            Assert.Equal(8, errorMsg.Trim().Split('\n').Length);
            Assert.Contains("url for the PayX CloudLink api has not been specified", errorMsg);
            Assert.Contains("Merchant Id", errorMsg);
            Assert.Contains("milliseconds between each poll", errorMsg);

            var settings = new EftposControllerBase.SettingsObj
            {
                TillName = "Till 1", ApiKey = "key", TerminalId = "PAX-0001", PaymentMedia = "EFTPOS",
                MerchantId = "M001", MaxWaitPollSeconds = 1, PollIntervalMs = 50
            };
            Assert.False(new PayXCloudLinkController("ftp://127.0.0.1/", settings).Initialise(out errorMsg));
            // The ftp scheme is rejected, and the message quotes the URL it was given.
            Assert.Contains("(ftp://127.0.0.1/) appears to be invalid", errorMsg);

            var controller = new PayXCloudLinkController("http://127.0.0.1:5099", settings);
            Assert.True(controller.Initialise(out errorMsg));
            Assert.Equal("", errorMsg);
            // VersionInfo is the fixed prefix followed by the library assembly's version.
            Assert.Equal("IBIS-PAYX-" + typeof(PayXCloudLinkController).Assembly.GetName().Version, controller.VersionInfo);
        }
    }
}
