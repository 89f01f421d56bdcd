/*
 * Result of an open request: a success flag and error text.
 */
namespace QUAVONIX.Shell.CashDrawer.Models
{
    public class CashDrawerResponse
    {
        public bool IsSuccessful { get; set; }
        public string ErrorMessage { get; set; }
    }
}
