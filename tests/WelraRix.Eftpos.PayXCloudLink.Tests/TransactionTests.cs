using System.Diagnostics;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void Purchase_Approved_GivesCardReferenceAndReceiptText()
        {
            using (var session = new StubSession())
            {
                var outcome = session.Run(c => c.Purchase(12.34m, 0m, 0.50m, "SALE-1", 1));

                Assert.True(outcome.IsTransactionComplete);
                Assert.True(outcome.IsTransactionSuccessful, outcome.ErrorMsg);
                Assert.Equal("VISA", outcome.CardName);
                Assert.Matches(@"^TRAN \d+$", outcome.ProviderTxnRef);
                Assert.Contains("AMOUNT\t12.34", outcome.ReceiptText);
                Assert.Contains("TOTAL\t12.84", outcome.ReceiptText);
                Assert.NotEmpty(session.Statuses);
            }
        }

        [Fact]
        public void Refund_MerchantCopyAwaitingSignature_ReachesThePosOnce()
        {
            using (var session = new StubSession())
            {
                var outcome = session.Run(c => c.Refund(5m, "REFUND-1", 1));

                Assert.True(outcome.IsTransactionSuccessful, outcome.ErrorMsg);
                Assert.Contains("CUSTOMER COPY\tREFUND", outcome.ReceiptText);
                var receipt = Assert.Single(session.Receipts);
                Assert.Contains("MERCHANT COPY\tREFUND", receipt);
                Assert.Contains("SIGNATURE REQUIRED", receipt);
            }
        }

        [Fact]
        public void Recover_OfAnEarlierTransaction_GivesUpAfterMaxWait()
        {
            using (var session = new StubSession())
            {
                session.Run(c => c.Purchase(1m, 0m, 0m, "SALE-A", 1));
                session.Run(c => c.Purchase(2m, 0m, 0m, "SALE-B", 2));

                var stopwatch = Stopwatch.StartNew();
                var outcome = session.Run(c => c.Recover("SALE-A"));

                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 1, 5);
                Assert.True(outcome.IsRecovery);
                Assert.False(outcome.IsTransactionComplete);
                Assert.False(outcome.IsTransactionSuccessful);
            }
        }
    }
}
