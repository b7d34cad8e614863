/*
 * Answer to a status poll, with the three checks a wait needs: is the transaction complete, has
 * the terminal reported an error, and has it stopped responding.
 */
using WelraRix.Eftpos.PayXCloudLink.Extensions;

namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class TerminalDataResponse
    {
        /// <summary>
        /// The status code with which the terminal reports that it has stopped responding
        /// </summary>
        public const int UnresponsiveStatusCode = 408;

        public string status { get; set; }
        public MerchantEntry[] merchantList { get; set; }
        public TerminalData data { get; set; }

        public bool IsComplete
        {
            get { return this.status._SameTrim("Complete"); }
        }

        public bool HasError
        {
            // Any status code at all counts as an error, 408 included, and so does a non-blank
            // error message.
            get { return this.data?.Response?.StatusCode != null || !string.IsNullOrWhiteSpace(this.data?.Response?.ErrMessage); }
        }

        public bool IsUnresponsiveStatusCode
        {
            get { return this.data?.Response?.StatusCode == UnresponsiveStatusCode; }
        }
    }
}
