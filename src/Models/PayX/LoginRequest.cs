/*
 * Request body for login, which the stub answers by putting the merchant online.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class LoginRequest
    {
        public string serialNumber { get; set; }
        public string merchant { get; set; }
    }
}
