/*
 * The outcome of a job as the point of sale sees it: completion and success flags, the card, the
 * provider reference, the receipt text, and any error with its HTTP status.
 */
using System.Net;

namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    public class IbisResponse
    {
        public string IbisTxnRef { get; set; }
        public bool IsTransactionComplete { get; set; }
        public bool IsTransactionSuccessful { get; set; }
        public bool IsRecovery { get; set; }
        public bool Cancelled { get; set; }
        public string TransactionResponse { get; set; }
        public string ErrorMsg { get; set; }
        /// <summary>
        /// Any non-blank ErrorMsg counts as an error; the controller checks this so that a failed
        /// request is reported at once, with no wait.
        /// </summary>
        public bool HasError
        {
            get { return !string.IsNullOrWhiteSpace(this.ErrorMsg); }
        }
        public string CardName { get; set; }
        public string ProviderTxnRef { get; set; }
        public string ReceiptText { get; set; }
        public bool PrintOnTerminal { get; set; }
        public string RawJsonResponse { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}
