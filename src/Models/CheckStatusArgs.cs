/*
 * Carries the transaction reference and the recovery flag that the controller hands its background
 * worker for the status wait.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    public class CheckStatusArgs
    {
        public string IbisTxnRef { get; set; }
        public bool IsRecovery { get; set; }
        public bool UseTimeout { get; set; }
        public string IbisText { get; set; }
        public string PayXText { get; set; }
    }
}
