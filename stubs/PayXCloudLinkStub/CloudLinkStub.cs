// A stand-in for the PayX CloudLink cloud service and the one EFTPOS terminal that it drives, for the tests and
// the example; it is not the real service. It answers what PayXCloudLinkApi sends, on 127.0.0.1, and keeps nothing.
// Every request must carry the API key in x-api-key, AES-encrypted with the key of the current or the last minute
// (else 401), and the terminal's serial number (else 404). Its terminal's rules:
// - the merchant starts offline and stays so until login; while it is offline the transaction does not move on;
// - payment and refund start a transaction whose SessionId is the transId, with the next STAN; amounts arrive in cents;
// - each getTerminalData answers with the latest transaction and moves it one step: in progress, then complete;
// - an amount whose cents end in 51 is declined;
// - an amount whose cents end in 52 makes the terminal report an error status (1024, Card Error) and never complete;
// - a refund reports a merchant copy awaiting signature while it is in progress;
// - unresponsive: getTerminalData answers with the unresponsive status code 408;
// - print keeps the print data in Prints and writes it to the console.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PayXCloudLinkStub
{
    public class CloudLinkStub
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly string serialNumber;
        private readonly string merchantId;
        private readonly bool unresponsive;
        private string merchantMode = "offline";
        private int stan = 1000;
        private string sessionId;
        private bool isRefund;
        private long amount;
        private long surcharge;
        private int step;

        public CloudLinkStub(int port, string apiKey, string serialNumber, string merchantId, bool unresponsive)
        {
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.apiKey = apiKey;
            this.serialNumber = serialNumber;
            this.merchantId = merchantId;
            this.unresponsive = unresponsive;
        }

        public List<string> Prints { get; } = new List<string>();

        public void Start()
        {
            this.listener.Start();
            Task.Run(this.Serve);
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                string function = context.Request.Url.AbsolutePath.Trim('/');
                var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var (status, answer) = Answer(function, context.Request.Headers["x-api-key"], body);
                Console.WriteLine(function + " -> " + status);

                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
                context.Response.Close();
            }
        }

        private (int, object) Answer(string function, string encryptedKey, JsonNode body)
        {
            if (!KeyMatches(encryptedKey))
            {
                return (401, new { error = "Invalid API key" });
            }

            if ((string)body?["serialNumber"] != this.serialNumber)
            {
                return (404, new { error = "Unknown terminal " + body?["serialNumber"] });
            }

            switch (function)
            {
                case "payment":
                case "refund":
                    this.sessionId = (string)body["transId"];
                    this.isRefund = function == "refund";
                    this.amount = long.Parse((string)body["amount"]);
                    this.surcharge = long.Parse((string)body["surcharge"] ?? "0");
                    this.step = 0;
                    this.stan++;
                    return (200, new { status = "Accepted", transId = this.sessionId });
                case "print":
                    this.Prints.Add((string)body["printData"]);
                    Console.WriteLine((string)body["printData"]);
                    return (200, new { status = "Printed" });
                case "login":
                    this.merchantMode = "online";
                    return (200, new { status = "Logged in" });
                case "merchantList":
                    return (200, new { merchantList = MerchantList() });
                case "getTerminalData":
                    return (200, TerminalData());
                default:
                    return (404, new { error = "Unknown function " + function });
            }
        }

        private object[] MerchantList()
        {
            return new object[] { new { Id = this.merchantId, Mode = this.merchantMode } };
        }

        private object TerminalData()
        {
            bool error = this.amount % 100 == 52;
            bool declined = this.amount % 100 == 51;
            if (this.sessionId != null && this.merchantMode == "online" && !this.unresponsive && !error && this.step < 2)
            {
                this.step++;
            }

            bool complete = this.step == 2;
            return new
            {
                status = complete ? "Complete" : error || this.unresponsive ? "IDLE" : "Busy",
                merchantList = MerchantList(),
                data = new
                {
                    SessionId = this.sessionId,
                    Response = new
                    {
                        StatusCode = this.unresponsive ? 408 : error ? 1024 : (int?)null,
                        StatusText = complete ? "Transaction complete" : error ? "Card Error" : "Present card",
                        ErrMessage = this.unresponsive ? "Terminal not responding" : error ? "Card Error" : null,
                        Transaction = new
                        {
                            Success = complete && !declined ? 1 : 0,
                            ResponseText = complete ? (declined ? "51 Declined" : "00 Approved") : error ? "97 Card Error" : null,
                            lszCardLogo = "VISA",
                            lszSTAN = this.stan.ToString(CultureInfo.InvariantCulture),
                            ReceiptData = complete ? Receipt("CUSTOMER COPY", declined ? "DECLINED" : "APPROVED")
                                : this.isRefund && this.step == 1 ? Receipt("MERCHANT COPY", "SIGNATURE REQUIRED") : null
                        }
                    }
                }
            };
        }

        private string Receipt(string copy, string outcome)
        {
            var rows = new[]
            {
                (copy, this.isRefund ? "REFUND" : "PURCHASE"),
                ("AMOUNT", Money(this.amount)),
                ("SURCHARGE", Money(this.surcharge)),
                ("TOTAL", Money(this.amount + this.surcharge)),
                ("STAN", this.stan.ToString(CultureInfo.InvariantCulture)),
                ("RESULT", outcome)
            };
            return "<table>" + string.Concat(rows.Select(row => "<tr><td><div>" + row.Item1 + "</div></td><td><div>" + row.Item2 + "</div></td></tr>")) + "</table>";
        }

        private static string Money(long cents)
        {
            return (cents / 100m).ToString("F2", CultureInfo.InvariantCulture);
        }

        private bool KeyMatches(string encryptedKey)
        {
            var now = DateTime.UtcNow;
            return new[] { now, now.AddMinutes(-1) }.Any(minute => Decrypt(encryptedKey, minute.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)) == this.apiKey);
        }

        private static string Decrypt(string encryptedKey, string pass)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes(pass.PadRight(32, '0'));
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encryptedKey), Encoding.UTF8.GetBytes(pass.PadRight(16, '0'))));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
