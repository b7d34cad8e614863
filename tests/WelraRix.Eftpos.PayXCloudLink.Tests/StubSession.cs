/*
 * Test harness that pairs a freshly started stub with a controller pointed at it. It records every
 * status, log and receipt event in lists, and turns a job's completion event into a blocking
 * result. Tests create one in a using block so that Dispose stops the stub's listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PayXCloudLinkStub;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Models;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    /// <summary>
    /// The stand-in started on a free loopback port, and a controller set up against it as a point of sale would.
    /// </summary>
    public sealed class StubSession : IDisposable
    {
        public StubSession(bool unresponsive = false, string apiKey = "test-key", bool printOnTerminal = false)
        {
            // Binding port 0 makes the OS choose a free loopback port, which is read back and then
            // released for the stub.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The stub always expects test-key; the apiKey parameter changes only what the
            // controller is given, which is how a wrong key is tested.
            this.Stub = new CloudLinkStub(port, "test-key", "PAX-0001", "M001", unresponsive);
            this.Stub.Start();
            this.Controller = new PayXCloudLinkController("http://127.0.0.1:" + port, new EftposControllerBase.SettingsObj
            {
                TillName = "Till 1", ApiKey = apiKey, TerminalId = "PAX-0001", PaymentMedia = "EFTPOS",
                MerchantId = "M001", MaxWaitPollSeconds = 1, PollIntervalMs = 50, PrintOnTerminal = printOnTerminal
            });
            // PayXText and Text are joined with " | " so a test can search either part.
            this.Controller.StatusUpdateEvent += (sender, e) => this.Statuses.Add(e.PayXText + " | " + e.Text);
            this.Controller.LogEvent += (sender, e) => this.Logs.Add(e.Text);
            this.Controller.PrintReceiptEvent += (sender, e) => this.Receipts.Add(e.ReceiptText);
        }

        public CloudLinkStub Stub { get; }
        public PayXCloudLinkController Controller { get; }
        public List<string> Statuses { get; } = new List<string>();
        public List<string> Logs { get; } = new List<string>();
        public List<string> Receipts { get; } = new List<string>();

        /// <summary>
        /// Starts a job on the controller and returns the outcome that its completion event hands on.
        /// </summary>
        public IbisResponse Run(Action<PayXCloudLinkController> job)
        {
            var outcome = new TaskCompletionSource<IbisResponse>();
            // TrySetResult lets a second completion pass without throwing; the handler is removed
            // after the wait so that later Run calls get only their own outcome.
            EventHandler<IbisResponse> complete = (sender, e) => outcome.TrySetResult(e);
            this.Controller.TransactionCompleteEvent += complete;
            job(this.Controller);
            // A job whose completion never fires fails the test after 15 seconds instead of
            // hanging it.
            Assert.True(outcome.Task.Wait(TimeSpan.FromSeconds(15)), "The job did not complete");
            this.Controller.TransactionCompleteEvent -= complete;
            return outcome.Task.Result;
        }

        public void Dispose()
        {
            this.Stub.Stop();
        }
    }
}
