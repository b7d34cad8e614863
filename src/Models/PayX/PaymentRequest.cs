/*
 * Request body for a payment or refund; the stub reads amount and surcharge as whole cents and
 * takes transId as the session id.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class PaymentRequest
    {
        public string serialNumber { get; set; }
        public string amount { get; set; }
        public string transId { get; set; }
        public string surcharge { get; set; }
        public string paymentMedia { get; set; }
        public bool audio { get; set; }
        public string merchant { get; set; }
    }
}
