/*
 * Drives the controller against the stub into three failures: a terminal that reports an error
 * status, one that has stopped responding, and a wrong API key. Each test checks the outcome that
 * failure produces.
 */
using System.Diagnostics;
using System.Net;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void TerminalErrorStatus_WaitsUntilMaxWait_NotComplete()
        {
            using (var session = new StubSession())
            {
                var stopwatch = Stopwatch.StartNew();
                // 3.52 ends in 52 cents, so the stub reports status 1024 Card Error and never
                // completes; the wait gives up after MaxWaitPollSeconds of 1, hence the 1 to 5
                // second range.
                var outcome = session.Run(c => c.Purchase(3.52m, 0m, 0m, "SALE-1", 1));

                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 1, 5);
                Assert.False(outcome.IsTransactionComplete);
                Assert.Contains("Card Error", outcome.TransactionResponse);
                Assert.Contains(session.Statuses, status => status.Contains("Transaction outcome check will stop in"));
            }
        }

        [Fact]
        public void UnresponsiveTerminal_StopsAtOnce_AskingToContactTheProvider()
        {
            using (var session = new StubSession(unresponsive: true))
            {
                // The stub answers 408 on every poll, and exactly one poll is logged, so the wait
                // stops at the first unresponsive answer.
                var outcome = session.Run(c => c.Purchase(1m, 0m, 0m, "SALE-1", 1));

                Assert.False(outcome.IsTransactionComplete);
                Assert.Contains("Please contact your eftpos provider", outcome.TransactionResponse);
                Assert.Single(session.Logs, text => text == "Executing Request:getTerminalData");
            }
        }

        [Fact]
        public void WrongApiKey_GivesTheServiceError_ForARequestAndForAPoll()
        {
            // The controller is given wrong-key while the stub expects test-key, so the stub
            // answers the request with 401 and the error Invalid API key.
            using (var session = new StubSession(apiKey: "wrong-key"))
            {
                var outcome = session.Run(c => c.Purchase(1m, 0m, 0m, "SALE-1", 1));

                Assert.Equal(HttpStatusCode.Unauthorized, outcome.StatusCode);
                Assert.Contains("Error:Invalid API key", outcome.ErrorMsg);
                Assert.False(outcome.IsTransactionComplete);

                // The recovery's polls meet the same 401, and that error still arrives as an
                // outcome flagged as a recovery.
                var recovered = session.Run(c => c.Recover("SALE-1"));

                Assert.True(recovered.IsRecovery);
                Assert.Contains("Error:Invalid API key", recovered.ErrorMsg);
            }
        }
    }
}
