/*
 * Terminal state: the session id of its latest transaction and that transaction's response.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class TerminalData
    {
        public string SessionId { get; set; }
        public TerminalResponse Response { get; set; }
    }
}
