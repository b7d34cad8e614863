/*
 * Request body carrying text to print on the terminal named by serialNumber.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class PrintRequest
    {
        public string serialNumber { get; set; }
        public string printData { get; set; }
    }
}
