/*
 * Request body for getTerminalData, which asks the terminal for the state of its latest
 * transaction.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class TerminalDataRequest
    {
        public string serialNumber { get; set; }
        public string transId { get; set; }
    }
}
