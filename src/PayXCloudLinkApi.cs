/*
 * Wraps a cloud payment-terminal HTTP API: purchase, refund, print, login and merchant-list
 * requests are built as JSON objects and passed to ExecutePostRequest. ExecutePostRequest adds a
 * per-minute encrypted key header, and Execute posts the request and returns an IbisResponse
 * holding either the raw JSON body or an error message. Settings are copied once in the
 * constructor, and Initialise reports any that are missing. After a purchase or refund is posted,
 * WaitForStatusComplete polls getTerminalData on the calling thread until an exit condition is
 * met. While the outcome is pending it may run RunDoLogon once, and it raises log, status and
 * receipt events for the caller to display.
 */
using HtmlAgilityPack;
using WelraRix.Eftpos.PayXCloudLink.Extensions;
using WelraRix.Eftpos.PayXCloudLink.Models;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WelraRix.Eftpos.PayXCloudLink
{
    /// <summary>
    /// Settings are the only state kept between calls: each request builds its own RestClient, and
    /// each wait keeps its progress in locals and in the argument object the caller passes in.
    /// </summary>
    internal class PayXCloudLinkApi
    {
        /// <summary>
        /// Amounts are multiplied by 100 and formatted with no decimals, so 12.34 is sent as
        /// "1234"; any fraction of a cent is rounded away by the format.
        /// </summary>
        private const string Format_Money = "F0";

        public enum eReceiptType
        {
            /// <summary>
            /// Not set 
            /// No receipt data from Pax device
            /// </summary>
            NotSet,

            /// <summary>
            /// Merchant copy receipt data when signature is required
            /// </summary>
            MerchantCopyWithSig,

            /// <summary>
            /// Customer copy receipt data
            /// When signature is required and customer receipt data has been printed
            /// into the same receipt as merchant
            /// </summary>
            CustomerCopy,

            /// <summary>
            /// Merchant copy receipt data
            /// No signature required
            /// </summary>
            MerchantCopy
        }

        /// <summary>
        /// To specify whether to print a duplicate receipt text
        /// </summary>
        public enum eDuplicateReceiptText
        {
            NoDuplicateText,
            DuplicateReceiptText
        }

        /// <summary>
        /// All three events are invoked synchronously on the thread that calls into this class, so
        /// during WaitForStatusComplete their handlers run on the polling thread.
        /// </summary>
        public event EventHandler<PayXCloudLinkController.TextEventArgs> LogEvent;
        public event EventHandler<PayXCloudLinkController.TextEventArgs> StatusUpdateEvent;
        public event EventHandler<PayXCloudLinkController.PrintReceiptEventArgs> PrintReceiptEvent;

        /// <summary>
        /// These values are assigned only by the constructor; Initialise checks them, and every
        /// request reads them.
        /// </summary>
        private string BaseUrl { get; set; }
        private string TillName { get; set; }
        private string IbisSystemCode { get; set; }
        private string ApiKey { get; set; }
        private string UniqueTerminalId { get; set; }
        private string PaymentMediaCode { get; set; }
        /// <summary>
        /// MaxWaitPollSeconds limits polling only once argument.UseTimeout is true; PollIntervalMs
        /// is the sleep before the first poll and between later polls.
        /// </summary>
        private int MaxWaitPollSeconds { get; set; }
        private int PollIntervalMs { get; set; }
        private string MerchantId { get; set; }
        /// <summary>
        /// When true, ExtractReceiptText hands back the terminal's HTML unchanged instead of
        /// flattening it, and the flag is passed out with every receipt and final response.
        /// </summary>
        private bool PrintOnTerminal { get; set; }

        protected virtual void OnPrintReceipt(string receiptText, bool isRecovery)
        {
            // The handler receives PrintOnTerminal so it can tell whether the receipt text is raw
            // HTML or flattened text.
            var args = new PayXCloudLinkController.PrintReceiptEventArgs(receiptText, this.PrintOnTerminal, isRecovery);
            PrintReceiptEvent?.Invoke(this, args);
        }

        protected virtual void OnLog(string text, bool isRecovery)
        {
            // Log text has no second part, so an empty string fills that slot of the event
            // arguments.
            var args = new PayXCloudLinkController.TextEventArgs(text, "", isRecovery);
            LogEvent?.Invoke(this, args);
        }

        protected virtual void OnStatusUpdate(CheckStatusArgs args)
        {
            var replyArgs = new PayXCloudLinkController.TextEventArgs(args.IbisText, args.PayXText, args.IsRecovery);
            StatusUpdateEvent?.Invoke(this, replyArgs);
        }

        /// <summary>
        /// No validation happens here; blank or zero settings are only reported when Initialise is
        /// called.
        /// </summary>
        public PayXCloudLinkApi(string baseUrl, WelraRix.Eftpos.Base.EftposControllerBase.SettingsObj settings)
        {
            BaseUrl = baseUrl;
            TillName = settings.TillName;
            ApiKey = settings.ApiKey;
            UniqueTerminalId = settings.TerminalId;
            PaymentMediaCode = settings.PaymentMedia;
            MaxWaitPollSeconds = settings.MaxWaitPollSeconds;
            PollIntervalMs = settings.PollIntervalMs;
            MerchantId = settings.MerchantId;
            PrintOnTerminal = settings.PrintOnTerminal;
        }

        /// <summary>
        /// Posts the terminal serial and merchant to "login". A null return means either an HTTP
        /// failure or an exception, and errorMsg then carries the reason; callers test for null
        /// rather than reading the response.
        /// </summary>
        private IbisResponse DoLogin(bool isRecovery, out string errorMsg)
        {
            try
            {
                var request = new LoginRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    merchant = this.MerchantId
                };

                var response = ExecutePostRequest(request, "login", isRecovery);

                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;

                    return null;
                }

                errorMsg = null;

                return response;
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        /// Sends the same LoginRequest shape as DoLogin, but to "merchantList". The body of a
        /// successful reply is not parsed here; RunDoLogon only checks for null before going on to
        /// login.
        /// </summary>
        private IbisResponse DoMerchantList(bool isRecovery, out string errorMsg)
        {
            try
            {
                var request = new LoginRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    merchant = this.MerchantId
                };

                var response = ExecutePostRequest(request, "merchantList", isRecovery);

                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;

                    return null;
                }

                errorMsg = null;

                return response;
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        /// This is the only call whose raw JSON is deserialised. A body that fails to parse is
        /// caught and reported as "Unexpected error", and WaitForStatusComplete treats that null
        /// result as the end of polling.
        /// </summary>
        private TerminalDataResponse GetTerminalData(string txnRef, bool isRecovery, out string errorMsg)
        {
            try
            {
                var request = new TerminalDataRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    transId = txnRef
                };

                var response = ExecutePostRequest(request, "getTerminalData", isRecovery);

                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;

                    return null;
                }

                errorMsg = null;

                // The success flag comes from Execute, but the typed fields, including data,
                // status and merchantList, come only from this second parse of the body.
                return JsonConvert.DeserializeObject<TerminalDataResponse>(response.RawJsonResponse);
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        /// Only posts the refund request and returns the immediate reply; the outcome must be
        /// fetched by WaitForStatusComplete using the same txnRef. No surcharge is sent, and
        /// exceptions become an InternalServerError response instead of escaping.
        /// </summary>
        public IbisResponse Refund(decimal refundAmount, string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PaymentRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    amount = (refundAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    paymentMedia = this.PaymentMediaCode,
                    audio = true,
                    merchant = this.MerchantId
                };

                return ExecutePostRequest(request, "refund", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The amounts are sent in cents: 25.50 with a 0.38 surcharge becomes amount "2550" and
        /// surcharge "38". As with Refund, the reply only confirms that the request was accepted,
        /// and WaitForStatusComplete supplies the result.
        /// </summary>
        public IbisResponse Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount, string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PaymentRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    amount = (purchaseAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    surcharge = (surchargeAmount * 100).ToString(Format_Money),
                    paymentMedia = this.PaymentMediaCode,
                    audio = true,
                    merchant = this.MerchantId
                };

                return ExecutePostRequest(request, "payment", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sends text for the terminal to print; isRecovery only tags the log entries raised along
        /// the way.
        /// </summary>
        public IbisResponse Print(string printData, bool isRecovery)
        {
            try
            {
                var request = new PrintRequest()
                {
                    serialNumber = this.UniqueTerminalId,
                    printData = printData
                };

                return ExecutePostRequest(request, "print", isRecovery);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Collects every problem before returning, so one call reports all missing settings at
        /// once. Only a value of exactly zero counts as unset for the two numeric settings.
        /// </summary>
        public bool Initialise(out string errorMsg)
        {
            try
            {
                var errorBuilder = new StringBuilder();

                // A blank URL and an invalid URL are exclusive checks, so each produces only one
                // message for the same setting.
                if (string.IsNullOrWhiteSpace(BaseUrl))
                {
                    errorBuilder.AppendLine("The url for the PayX CloudLink api has not been specified.");
                }
                else if (!IsValidBaseUrl())
                {
                    errorBuilder.AppendLine(string.Format("The url for PayX CloudLink (" + this.BaseUrl + ") appears to be invalid."));
                }

                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    errorBuilder.AppendLine("The key for the PayX CloudLink api has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(UniqueTerminalId))
                {
                    errorBuilder.AppendLine("The serial number for the terminal that is being used has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(PaymentMediaCode))
                {
                    errorBuilder.AppendLine("The payment media code for the terminal that is being used has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(MerchantId))
                {
                    errorBuilder.AppendLine("The Merchant Id for the terminal that is being used has not been specified.");
                }

                if (MaxWaitPollSeconds == 0)
                {
                    errorBuilder.AppendLine("The maximum number of seconds to wait for a response has not been specified.");
                }

                if (PollIntervalMs == 0)
                {
                    errorBuilder.AppendLine("The number of milliseconds between each poll to check the response has not been specified.");
                }

                if (errorBuilder.Length > 0)
                {
                    // The heading is inserted only after all checks have run, so it appears just
                    // when at least one issue was found.
                    errorBuilder.Insert(0, "The following issues were found with the settings:" + Environment.NewLine);

                    errorMsg = errorBuilder.ToString();

                    return false;
                }

                errorMsg = "";

                return true;
            }
            catch (Exception ex)
            {
                // Any exception during the checks is reported through errorMsg, so Initialise
                // returns false instead of throwing.
                errorMsg = "An unexpected error occurred when initialising:" + Environment.NewLine + ex.GetBaseException().Message;

                return false;
            }
        }

        public string VersionInfo
        {
            get { return "IBIS-PAYX-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public bool IsValidBaseUrl()
        {
            if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Exits in one of five ways: cancellation returns a new response with only Cancelled set.
        /// A failed getTerminalData call stores its error and stops. A complete status for the
        /// expected session fills in the success, card, reference and receipt fields. An
        /// unresponsive status code stops at once. With UseTimeout on, running past
        /// MaxWaitPollSeconds stops with IsTransactionComplete false. Without UseTimeout, a pending
        /// transaction is polled indefinitely.
        /// </summary>
        public IbisResponse WaitForStatusComplete(BackgroundWorker bw, CheckStatusArgs argument)
        {
            var stopwatch = Stopwatch.StartNew();

            var waitForResponse = true;
            bool logonRequestSent = false;
            int dotCount = 0;

            // The reference is set first so that even error and timeout returns carry the
            // transaction they were about.
            var ibisResponse = new IbisResponse { IbisTxnRef = argument.IbisTxnRef };
            string outRespError = null;

            string lastReceiptText = "";

            // The terminal is asked for data only after one full interval has passed since the
            // payment request.
            Thread.Sleep(PollIntervalMs);
            while (waitForResponse)
            {
                // Cancellation is checked only at the top of each pass, so it can take up to one
                // interval plus one request to take effect.
                if (bw != null && bw.CancellationPending)
                {
                    return new IbisResponse() { Cancelled = true };
                }

                OnLog("In polling loop.Calling GetTerminalData", argument.IsRecovery);

                var terminalDataResponse = GetTerminalData(argument.IbisTxnRef, argument.IsRecovery, out outRespError);

                ibisResponse.IsRecovery = argument.IsRecovery;

                // A failed or unparsable poll ends the loop immediately, whatever UseTimeout says;
                // it is not retried.
                if (terminalDataResponse == null)
                {
                    ibisResponse.ErrorMsg = outRespError;
                    break;
                }

                ibisResponse.IsTransactionComplete = terminalDataResponse.IsComplete;

                OnLog(JsonConvert.SerializeObject(terminalDataResponse), argument.IsRecovery);

                var responseText = terminalDataResponse?.data?.Response?.Transaction?.ResponseText;
                var statusText = terminalDataResponse?.data?.Response?.StatusText;

                // The terminal can report completion for a different transaction than the one
                // being waited for.
                if (terminalDataResponse.IsComplete)
                {
                    // Status: Complete 10 Internal Server Error
                    ibisResponse.TransactionResponse = "Status: " + terminalDataResponse.status + " " + responseText;

                    string foundSessionId = terminalDataResponse?.data?.SessionId;

                    // On a mismatch, the argument's UseTimeout is switched on, and the caller sees
                    // that change. Polling then continues until MaxWaitPollSeconds. For example,
                    // with 60 seconds and a 2000 ms interval, there are at most about 30 more
                    // polls before the loop ends with IsTransactionComplete false.
                    if (foundSessionId != argument.IbisTxnRef)
                    {
                        // We've found a transaction but it doesn't match the one we're looking for
                        // The only thing we can do here is to keep polling getTerminalData with a timeout
                        OnLog("Transactionfound (" + foundSessionId + ") does not match the transaction we are looking for " + argument.IbisTxnRef, argument.IsRecovery);
                        ShowStatus(ibisResponse, "Trying to retrieve transaction: " + argument.IbisTxnRef + ". Currently not found.");
                        OnLog("Setting timeout on and continuing to call in loop.", argument.IsRecovery);
                        argument.UseTimeout = true;
                        ibisResponse.IsTransactionComplete = false;
                        Thread.Sleep(this.PollIntervalMs);
                        waitForResponse = stopwatch.Elapsed.TotalSeconds <= this.MaxWaitPollSeconds;
                        continue;
                    }

                    // Any Success value other than 1, as converted by _Int, is treated as
                    // unsuccessful, and the status line is copied into ErrorMsg.
                    if ((terminalDataResponse?.data?.Response?.Transaction?.Success)._Int() == 1)
                    {
                        ibisResponse.IsTransactionSuccessful = true;
                    }
                    else
                    {
                        ibisResponse.IsTransactionSuccessful = false;
                        ibisResponse.ErrorMsg = Environment.NewLine + " " + ibisResponse.TransactionResponse;
                    }

                    ibisResponse.CardName = terminalDataResponse?.data?.Response?.Transaction?.lszCardLogo._Trim();
                    // If lszSTAN is null, string concatenation still produces "TRAN ", so
                    // ProviderTxnRef is never null on this path.
                    ibisResponse.ProviderTxnRef = "TRAN " + terminalDataResponse?.data?.Response?.Transaction?.lszSTAN;
                    // The final receipt is only stored on the response; no PrintReceiptEvent is
                    // raised for it here.
                    ibisResponse.ReceiptText = ExtractReceiptText(terminalDataResponse?.data?.Response?.Transaction?.ReceiptData);

                    ibisResponse.PrintOnTerminal = this.PrintOnTerminal;

                    OnLog(string.Format("Response is Complete.Elapsed ms:{0}", stopwatch.Elapsed.TotalMilliseconds), argument.IsRecovery);

                    ShowStatus(ibisResponse, null);

                    break;
                }
                else
                {
                    // Receipt data can appear before completion. It is printed only when it is
                    // non-blank and differs from the last text printed, so a receipt repeated over
                    // ten polls is printed once.
                    ibisResponse.ReceiptText = ExtractReceiptText(terminalDataResponse?.data?.Response?.Transaction?.ReceiptData);

                    if (!string.IsNullOrWhiteSpace(ibisResponse.ReceiptText) && ibisResponse.ReceiptText != lastReceiptText)
                    {
                        lastReceiptText = ibisResponse.ReceiptText;

                        OnPrintReceipt(ibisResponse.ReceiptText, argument.IsRecovery);
                    }

                    if (terminalDataResponse.HasError) 
                    {
                        //Status: IDLE[1024] 97 Card Error
                        //Status: IDLE[null] 35 Purchase not allowed

                        ibisResponse.TransactionResponse = $"Current Response : {terminalDataResponse.data.Response.ErrMessage} {responseText} {statusText} (StatusCode:{terminalDataResponse.data.Response.StatusCode})";

                        // An unresponsive status code ends polling at once with a message
                        // appended, even with UseTimeout off; IsTransactionComplete stays false.
                        if (terminalDataResponse.IsUnresponsiveStatusCode)
                        {
                            ibisResponse.TransactionResponse = ibisResponse.TransactionResponse + Environment.NewLine + Environment.NewLine + "Please contact your eftpos provider as the terminal has become unresponsive.";

                            waitForResponse = false;

                            logonRequestSent = true;

                            break;
                        }

                        waitForResponse = true;

                        // We sometimes receive 35 "Purchase not allowed" and we need to use the timeout mechanism
                        // to handle this as it will sometimes appear. We still need timeouts on this error.
                        argument.UseTimeout = true; //So it will fail after MaxWaitPollSeconds has occurred.
                    }
                    else
                    {
                        waitForResponse = true;
                    }

                    // RunDoLogon returns true once it has tried merchantList and login. The
                    // merchant's mode is therefore rechecked on each pending poll, but the login
                    // attempt happens at most once per wait.
                    if (!logonRequestSent)
                    {
                        logonRequestSent = RunDoLogon(ibisResponse, terminalDataResponse, argument.IsRecovery);
                    }

                    // Without UseTimeout, only completion, an error, an unresponsive terminal or
                    // cancellation can end the loop.
                    if (waitForResponse && argument.UseTimeout)
                    {
                        if (stopwatch.Elapsed.TotalSeconds > this.MaxWaitPollSeconds)
                        {
                            ShowStatus(ibisResponse, null);
                            OnLog(string.Format("Max Wait on polling of {0} seconds reached.Stopping trying to retrieve the outcome", this.MaxWaitPollSeconds), argument.IsRecovery);
                            waitForResponse = false;
                        }
                    }

                    if (waitForResponse)
                    {
                        if (argument.UseTimeout)
                        {
                            // Whole seconds are truncated, so with 60 seconds allowed and 45.7
                            // elapsed, the message shows 15. The clamp keeps a late pass from
                            // showing a negative count.
                            int remaining = this.MaxWaitPollSeconds - (int)stopwatch.Elapsed.TotalSeconds;
                            if (remaining < 0)
                            {
                                remaining = 0;
                            }

                            string internalDisplayMsg = string.Format("Transaction outcome check will stop in {0} seconds.", remaining);

                            ShowStatus(ibisResponse, internalDisplayMsg);
                        }
                        else
                        {
                            // The dot count runs 1 to 10, then resets to 0, so the in-progress
                            // message grows and shrinks to show that polling is alive.
                            dotCount++;
                            if (dotCount > 10)
                            {
                                dotCount = 0;
                            }

                            string internalDisplayMsg = "The transaction is still in progress with an unknown outcome." + new string('.', dotCount);
                            // This overwrites any "Attempting login" text RunDoLogon left in
                            // TransactionResponse; in the timeout branch that text stays visible
                            // instead.
                            ibisResponse.TransactionResponse = "Status: " + terminalDataResponse.status + " " + responseText + " " + statusText + " " + Environment.NewLine;

                            ShowStatus(ibisResponse, internalDisplayMsg);
                        }

                        OnLog(string.Format("In polling loop.Outcome still pending.Sleeping thread for {0} ms.", this.PollIntervalMs), argument.IsRecovery);

                        Thread.Sleep(this.PollIntervalMs);
                    }
                }
            }

            // On a timeout, the returned response has IsTransactionComplete false and usually no
            // ErrorMsg, so callers must check the flags and not only the error text.
            return ibisResponse;
        }

        /// <summary>
        /// A login is needed when merchantList is null, when no entry matches MerchantId, or when
        /// the entry's mode is not "online" by _SameTrim. In that case it posts merchantList and,
        /// only if that succeeds, login, writing each step's outcome into
        /// initialResponse.TransactionResponse.
        /// </summary>
        private bool RunDoLogon(IbisResponse initialResponse, TerminalDataResponse terminalDataResponse, bool isRecovery)
        {
            OnLog("Checking MerchantList", isRecovery);
            string logonErrorMsg = "";
            bool restartDataLogon = true;

            if (terminalDataResponse.merchantList == null)
            {
                OnLog("merchantList value is null", isRecovery);
            }
            else
            {
                // The first entry whose Id matches MerchantId under _SameTrim is used; any later
                // duplicates are ignored.
                var merchantEntry = terminalDataResponse.merchantList
                    .Where(p => p.Id._SameTrim(this.MerchantId))
                    .FirstOrDefault();

                if (merchantEntry == null)
                {
                    OnLog("merchantList entry for Id" + this.MerchantId + " does not exist", isRecovery);
                }
                else
                {
                    if (merchantEntry.Mode._SameTrim("online"))
                    {
                        restartDataLogon = false;
                    }

                    OnLog("MerchantList Id:" + this.MerchantId + " mode=" + merchantEntry.Mode, isRecovery);
                }
            }

            if (restartDataLogon)
            {
                initialResponse.TransactionResponse = "Attempting login";

                var merchantListResponse = DoMerchantList(isRecovery, out logonErrorMsg);

                if (merchantListResponse == null)
                {
                    OnLog(logonErrorMsg, isRecovery);
                    initialResponse.TransactionResponse = initialResponse.TransactionResponse + " : " + logonErrorMsg;
                }
                else
                {
                    var response = DoLogin(isRecovery, out logonErrorMsg);

                    if (response == null)
                    {
                        OnLog(logonErrorMsg, isRecovery);
                        initialResponse.TransactionResponse = initialResponse.TransactionResponse + " : " + logonErrorMsg;
                    }
                    else
                    {
                        initialResponse.TransactionResponse = initialResponse.TransactionResponse + " : " + "Call successful";
                    }
                }
            }

            // The result says whether an attempt was made, not whether it worked, so a failed
            // login is not retried in the same wait.
            return restartDataLogon;
        }

        private void ShowStatus(IbisResponse response, string extraMsg = null)
        {
            // The extra message goes out as IbisText and the terminal's latest TransactionResponse
            // as PayXText, so the two can be shown separately.
            var args = new CheckStatusArgs
            {
                IbisText = extraMsg,
                PayXText = response.TransactionResponse,
                IsRecovery = response.IsRecovery,
            };

            OnStatusUpdate(args);
        }

        private IbisResponse CreateErrorResponse(Exception ex, HttpStatusCode statusCode)
        {
            // The base exception's message is used, so wrapped exceptions surface their innermost
            // cause. A newline is appended so messages can be joined one per line.
            return new IbisResponse
            {
                ErrorMsg = ex.GetBaseException().Message + Environment.NewLine,
                StatusCode = statusCode
            };
        }

        /// <summary>
        /// Every request goes through here. The header is computed per call because its encrypted
        /// value depends on the current UTC minute. The full request body is logged before sending.
        /// </summary>
        private IbisResponse ExecutePostRequest(object request, string function, bool isRecovery)
        {
            var restRequest = new RestRequest(Method.POST);

            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("x-api-key", EncryptApiKey());
            restRequest.AddJsonBody(request);

            OnLog("Executing Request:" + function, isRecovery);
            OnLog(JsonConvert.SerializeObject(request), isRecovery);

            return Execute(restRequest, function, isRecovery);
        }

        private IbisResponse Execute(RestRequest request, string function, bool isRecovery)
        {
            var baseUri = new Uri(BaseUrl);

            var uri = new Uri(baseUri, "/" + function);

            // A new client is built for each call, so no connection settings or cookies carry over
            // between requests.
            var client = new RestClient();

            client.BaseUrl = uri;
            client.FailOnDeserializationError = true;

            OnLog(string.Format("Calling {0}", uri), isRecovery);

            var response = client.Execute(request);

            if (response.IsSuccessful)
            {
                var ibisResponse = new IbisResponse();

                // The body is not parsed here; callers read the HTTP status and only later parse
                // the JSON, as GetTerminalData does.
                ibisResponse.RawJsonResponse = response.Content; //This gets serialised to the correct object once it's determined what the response is. 
                ibisResponse.StatusCode = response.StatusCode;

                OnLog(string.Format("StatusCode:{0} Raw Response :{1}", response.StatusCode, response.Content), isRecovery);

                return ibisResponse;
            }
            else
            {
                // For a failed response, the body is parsed for its error field. If that parse
                // fails it is ignored and the error shows blank, but the URI and HTTP status still
                // appear in the message.
                Models.PayX.ErrorResponse errResponse = null;
                try
                {
                    errResponse = JsonConvert.DeserializeObject<Models.PayX.ErrorResponse>(response.Content);
                }
                catch (JsonException)
                {
                }

                string failedMsg = $"The response from PayX was not successful.{Environment.NewLine}Uri:{uri}{Environment.NewLine}Error:{errResponse?.error}.StatusCode :{response.StatusCode}({response.StatusDescription})";

                // The message is wrapped in an Exception only so that CreateErrorResponse formats
                // it the same way as thrown errors, and the HTTP status code is kept on the
                // response.
                return CreateErrorResponse(new Exception(failedMsg), response.StatusCode);
            }
        }

        /// <summary>
        /// Derives the AES key and IV from the current UTC date, hour and minute, so the header
        /// value changes every minute. The text is 16 characters (10 for the date, plus hyphen,
        /// two-digit hour, hyphen and two-digit minute). The IV is therefore that text unpadded,
        /// and the 32-byte key is the text followed by sixteen '0' characters. The API key is
        /// encrypted with CBC and PKCS7 padding and returned as Base64.
        /// </summary>
        private string EncryptApiKey()
        {
            var utcNow = DateTime.UtcNow;

            string pass = string.Format("{0:yyyy-MM-dd}-{1:D2}-{2:D2}", utcNow, utcNow.Hour, utcNow.Minute);

            string key = pass.PadRight(32, '0');
            string iv = pass.PadRight(16, '0');

            var bytesKey = Encoding.UTF8.GetBytes(key);
            var bytesIV = Encoding.UTF8.GetBytes(iv);

            using (Aes myAes = Aes.Create())
            {
                myAes.Key = bytesKey;
                myAes.IV = bytesIV;
                myAes.Mode = CipherMode.CBC;
                myAes.Padding = PaddingMode.PKCS7;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);

                // A blank ApiKey still yields one padding block, which is why Initialise rejects a
                // blank key before any request is sent.
                byte[] bytes = Encoding.UTF8.GetBytes(ApiKey);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// When flattening, each div inside a table cell is trimmed and followed by a tab, and a
        /// line break follows every second div or any div containing a dashed rule. For divs
        /// "TOTAL", "$10.00", "-------" and "APPROVED", that gives "TOTAL\t$10.00\t", then
        /// "-------\t", then "APPROVED\t", each on its own line.
        /// </summary>
        private string ExtractReceiptText(string htmlReceipt)
        {
            if (htmlReceipt == null)
            {
                return "";
            }

            if (this.PrintOnTerminal)
            {
                return htmlReceipt;
            }

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(htmlReceipt);

            StringBuilder sb = new StringBuilder();

            int counter = 0;

            // SelectNodes returns null when nothing matches, so the loop falls back to an empty
            // sequence and the result is an empty string.
            IEnumerable<HtmlNode> matchingDivs = doc.DocumentNode.SelectNodes("//tr/td//div");

            foreach (HtmlNode div in matchingDivs ?? Enumerable.Empty<HtmlNode>())
            {
                counter++;
                string text = HtmlEntity.DeEntitize(div.InnerText).Trim();

                sb.Append(text).Append("\t");

                // The counter keeps running through separator lines, so after a separator at an
                // odd position the next single div ends its own line.
                if (counter % 2 == 0 || text.Contains("-------"))
                {
                    sb.AppendLine();
                }

            }

            // Entities have already been decoded once per div; this second pass decodes any that
            // were still encoded after that first pass.
            return System.Net.WebUtility.HtmlDecode(sb.ToString());
        }
    }
}
