/*
 * Shape of an error answer, such as the stub's 401 and 404 bodies.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class ErrorResponse
    {
        public string error { get; set; }
    }
}
