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
    }
}
