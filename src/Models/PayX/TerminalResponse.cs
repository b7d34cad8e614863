/*
 * The terminal's report on a transaction, whose nullable status code HasError treats as an error
 * whenever it is present.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class TerminalResponse
    {
        public int? StatusCode { get; set; }
        public string StatusText { get; set; }
        public string ErrMessage { get; set; }
        public TerminalTransaction Transaction { get; set; }
    }
}
