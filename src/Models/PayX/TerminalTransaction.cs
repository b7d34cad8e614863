/*
 * Transaction detail from the terminal: Success is 1 when approved, plus response text, card logo,
 * STAN and receipt.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class TerminalTransaction
    {
        public int Success { get; set; }
        public string ResponseText { get; set; }
        public string lszCardLogo { get; set; }
        public string lszSTAN { get; set; }
        public string ReceiptData { get; set; }
    }
}
