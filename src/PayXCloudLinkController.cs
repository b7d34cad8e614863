/*
 * Gives a point of sale an event-driven front over PayXCloudLinkApi. It re-raises the api's log,
 * status and receipt events as its own, and passes Initialise, Print and VersionInfo straight
 * through. Each purchase, refund or recovery runs as a request followed by a status wait on a
 * BackgroundWorker. The outcome of such a job arrives only through TransactionCompleteEvent: at
 * once when the request itself failed, otherwise from the worker's completion. The most recently
 * started worker is kept so that Cancel can ask it to stop.
 */
using System;
using System.ComponentModel;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Models;

namespace WelraRix.Eftpos.PayXCloudLink
{
    public class PayXCloudLinkController : EftposControllerBase
    {
        public class TextEventArgs : EventArgs
        {
            public TextEventArgs(string text, string payXText, bool isRecovery)
            {
                this.Text = text;
                this.PayXText = payXText;
                this.IsRecovery = isRecovery;
            }

            public string Text { get; }
            public string PayXText { get; }
            public bool IsRecovery { get; }
        }

        public class PrintReceiptEventArgs : EventArgs
        {
            public PrintReceiptEventArgs(string receiptText, bool printOnTerminal, bool isRecovery)
            {
                this.ReceiptText = receiptText;
                this.PrintOnTerminal = printOnTerminal;
                this.IsRecovery = isRecovery;
            }

            public string ReceiptText { get; }
            public bool PrintOnTerminal { get; }
            public bool IsRecovery { get; }
        }

        public event EventHandler<TextEventArgs> LogEvent;
        public event EventHandler<TextEventArgs> StatusUpdateEvent;
        public event EventHandler<PrintReceiptEventArgs> PrintReceiptEvent;
        public event EventHandler<IbisResponse> TransactionCompleteEvent;

        private readonly PayXCloudLinkApi api;
        private BackgroundWorker worker;

        public PayXCloudLinkController(string baseUrl, SettingsObj settings)
        {
            this.api = new PayXCloudLinkApi(baseUrl, settings);
            // The handlers re-raise with this controller as the sender, so subscribers never see
            // the api object.
            this.api.LogEvent += (sender, e) => LogEvent?.Invoke(this, e);
            this.api.StatusUpdateEvent += (sender, e) => StatusUpdateEvent?.Invoke(this, e);
            this.api.PrintReceiptEvent += (sender, e) => PrintReceiptEvent?.Invoke(this, e);
        }

        public string VersionInfo
        {
            get { return this.api.VersionInfo; }
        }

        public bool Initialise(out string errorMsg)
        {
            return this.api.Initialise(out errorMsg);
        }

        public void Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount, string txnRef, int ibisSaleId)
        {
            WaitForOutcome(this.api.Purchase(purchaseAmount, cashoutAmount, surchargeAmount, txnRef, ibisSaleId), txnRef, false);
        }

        public void Refund(decimal refundAmount, string txnRef, int ibisSaleId)
        {
            WaitForOutcome(this.api.Refund(refundAmount, txnRef, ibisSaleId), txnRef, false);
        }

        /// <summary>
        /// Recovery sends no new request: an empty response has no error, so it goes straight to
        /// the status wait for txnRef.
        /// </summary>
        public void Recover(string txnRef)
        {
            WaitForOutcome(new IbisResponse(), txnRef, true);
        }

        public void Cancel()
        {
            // This cancels only the latest worker, and does nothing before the first job; the wait
            // itself has to notice the request, and the Cancel test shows the result surfaces as
            // Cancelled.
            this.worker?.CancelAsync();
        }

        public IbisResponse Print(string printData)
        {
            // Synchronous: the api's response comes straight back, and no completion event is
            // raised.
            return this.api.Print(printData, false);
        }

        private void WaitForOutcome(IbisResponse requestResponse, string txnRef, bool isRecovery)
        {
            // A failed request completes on the calling thread before this method returns, so the
            // completion handler must be attached before calling Purchase or Refund.
            if (requestResponse.HasError)
            {
                TransactionCompleteEvent?.Invoke(this, requestResponse);
                return;
            }

            var bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            // The wait runs off the calling thread and receives the worker, so it can see
            // CancelAsync.
            bw.DoWork += (sender, e) => e.Result = this.api.WaitForStatusComplete(bw, (CheckStatusArgs)e.Argument);
            // An exception in the wait becomes an outcome carrying its innermost message, so the
            // completion event fires either way.
            bw.RunWorkerCompleted += (sender, e) => TransactionCompleteEvent?.Invoke(this, e.Error == null
                ? (IbisResponse)e.Result
                : new IbisResponse { IbisTxnRef = txnRef, IsRecovery = isRecovery, ErrorMsg = e.Error.GetBaseException().Message });
            // Stored before starting, so a Cancel made right after Purchase returns reaches this
            // worker.
            this.worker = bw;
            bw.RunWorkerAsync(new CheckStatusArgs { IbisTxnRef = txnRef, IsRecovery = isRecovery });
        }
    }
}
