/*
 * Drives whole jobs through the controller against the stub: approved and declined purchases, the
 * merchant logon, a refund's signature copy, receipts printed on the terminal, recovery,
 * cancellation and printing. Amounts are chosen for the stub's rules: cents ending in 51 are
 * declined, and other amounts are approved after two polls.
 */
using System.Diagnostics;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void Purchase_ApprovedOrDeclined_GivesOutcomeCardReferenceAndReceiptText()
        {
            using (var session = new StubSession())
            {
                // A purchase of 12.34 with a 0.50 surcharge gives a receipt TOTAL of 12.84; the
                // stub sends an HTML table, but ReceiptText holds tab-separated rows here (compare
                // PrintOnTerminal_KeepsTheReceiptHtml).
                var outcome = session.Run(c => c.Purchase(12.34m, 0m, 0.50m, "SALE-1", 1));

                Assert.True(outcome.IsTransactionComplete);
                Assert.True(outcome.IsTransactionSuccessful, outcome.ErrorMsg);
                Assert.Equal("VISA", outcome.CardName);
                Assert.Matches(@"^TRAN \d+$", outcome.ProviderTxnRef);
                Assert.Contains("AMOUNT\t12.34", outcome.ReceiptText);
                Assert.Contains("TOTAL\t12.84", outcome.ReceiptText);
                Assert.NotEmpty(session.Statuses);

                // 7.51 ends in 51 cents, so the stub completes the transaction as 51 Declined, and
                // that text arrives in ErrorMsg.
                var declined = session.Run(c => c.Purchase(7.51m, 0m, 0m, "SALE-2", 2));

                Assert.True(declined.IsTransactionComplete);
                Assert.False(declined.IsTransactionSuccessful);
                Assert.Contains("51 Declined", declined.ErrorMsg);
                Assert.Contains("RESULT\tDECLINED", declined.ReceiptText);
            }
        }

        [Fact]
        public void MerchantLogon_OfflineMerchantIsLoggedOnOnce_ThenTheOutcomeArrives()
        {
            using (var session = new StubSession())
            {
                // The stub's merchant starts offline and its transaction does not move on until
                // login, so the first job looks up the merchants and logs on, each exactly once.
                Assert.True(session.Run(c => c.Purchase(1m, 0m, 0m, "SALE-1", 1)).IsTransactionSuccessful);
                Assert.Single(session.Logs, text => text == "Executing Request:merchantList");
                Assert.Single(session.Logs, text => text == "Executing Request:login");

                // The merchant stays online in the stub, so the second purchase causes no further
                // login.
                Assert.True(session.Run(c => c.Purchase(2m, 0m, 0m, "SALE-2", 2)).IsTransactionSuccessful);
                Assert.Single(session.Logs, text => text == "Executing Request:login");
            }
        }

        [Fact]
        public void Refund_MerchantCopyAwaitingSignature_ReachesThePosOnce()
        {
            using (var session = new StubSession())
            {
                // While it is in progress, the stub's refund carries a merchant copy awaiting
                // signature; that copy reaches PrintReceiptEvent exactly once, and the customer
                // copy comes back in the outcome.
                var outcome = session.Run(c => c.Refund(5m, "REFUND-1", 1));

                Assert.True(outcome.IsTransactionSuccessful, outcome.ErrorMsg);
                Assert.Contains("CUSTOMER COPY\tREFUND", outcome.ReceiptText);
                var receipt = Assert.Single(session.Receipts);
                Assert.Contains("MERCHANT COPY\tREFUND", receipt);
                Assert.Contains("SIGNATURE REQUIRED", receipt);
            }
        }

        [Fact]
        public void PrintOnTerminal_KeepsTheReceiptHtml()
        {
            using (var session = new StubSession(printOnTerminal: true))
            {
                // With PrintOnTerminal set, both copies keep the stub's HTML, and the outcome is
                // flagged for printing on the terminal.
                var outcome = session.Run(c => c.Refund(5m, "REFUND-1", 1));

                Assert.True(outcome.PrintOnTerminal);
                Assert.StartsWith("<table><tr><td><div>CUSTOMER COPY</div>", outcome.ReceiptText);
                Assert.StartsWith("<table><tr><td><div>MERCHANT COPY</div>", Assert.Single(session.Receipts));
            }
        }

        [Fact]
        public void Recover_GivesTheLatestOutcome_AndGivesUpOnAnEarlierTransactionAfterMaxWait()
        {
            using (var session = new StubSession())
            {
                session.Run(c => c.Purchase(1m, 0m, 0m, "SALE-A", 1));
                session.Run(c => c.Purchase(2m, 0m, 0m, "SALE-B", 2));

                // The stub knows only its latest transaction, SALE-B, so recovering SALE-B
                // succeeds with its 2.00 amount.
                var latest = session.Run(c => c.Recover("SALE-B"));

                Assert.True(latest.IsRecovery);
                Assert.True(latest.IsTransactionSuccessful, latest.ErrorMsg);
                Assert.Contains("AMOUNT\t2.00", latest.ReceiptText);

                var stopwatch = Stopwatch.StartNew();
                // The stub answers with SALE-B's session, so the recovery of SALE-A never sees
                // completion and stops after MaxWaitPollSeconds of 1.
                var earlier = session.Run(c => c.Recover("SALE-A"));

                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 1, 5);
                Assert.True(earlier.IsRecovery);
                Assert.False(earlier.IsTransactionComplete);
                Assert.False(earlier.IsTransactionSuccessful);
            }
        }

        [Fact]
        public void Cancel_StopsTheWait()
        {
            using (var session = new StubSession())
            {
                var outcome = session.Run(c =>
                {
                    c.Purchase(1m, 0m, 0m, "SALE-1", 1);
                    // Cancel comes right after Purchase returns, while the worker is already
                    // waiting, and the outcome is marked Cancelled rather than complete.
                    c.Cancel();
                });

                Assert.True(outcome.Cancelled);
                Assert.False(outcome.IsTransactionComplete);
            }
        }

        [Fact]
        public void Print_SendsTheTextToTheTerminal()
        {
            using (var session = new StubSession())
            {
                // Print needs no Run, since it is synchronous; the stub keeps the text in Prints.
                var response = session.Controller.Print("Thank you");

                Assert.False(response.HasError, response.ErrorMsg);
                Assert.Equal("Thank you", Assert.Single(session.Stub.Prints));
            }
        }
    }
}
