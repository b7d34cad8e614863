/*
 * One merchant and its mode; the stub reports "offline" until login, then "online".
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class MerchantEntry
    {
        public string Id { get; set; }
        public string Mode { get; set; }
    }
}
