/*
 * Holds the per-till settings that the controller's constructor receives; the example reads them
 * from a JSON file, and Initialise reports any missing or invalid ones.
 */
namespace WelraRix.Eftpos.Base
{
    public abstract class EftposControllerBase
    {
        public class SettingsObj
        {
            public string TillName { get; set; }
            public string ApiKey { get; set; }
            public string TerminalId { get; set; }
            public string PaymentMedia { get; set; }
            public string MerchantId { get; set; }
            public int MaxWaitPollSeconds { get; set; }
            public int PollIntervalMs { get; set; }
            public bool PrintOnTerminal { get; set; }
        }
    }
}
