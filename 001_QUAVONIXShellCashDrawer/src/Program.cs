/*
 * Console entry point that tries two sample printer names and ignores the response.
 */
namespace QUAVONIX.Shell.CashDrawer
{
    class Program
    {
        static void Main(string[] args)
        {
            CashDrawerIntegration.OpenCashDrawer(new string[] { "Star TSP100 Tear Bar (TSP113)", "Reliance" });

            System.Console.WriteLine("Hello World!");
        }
    }
}
