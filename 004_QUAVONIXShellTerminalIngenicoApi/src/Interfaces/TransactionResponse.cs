/*
 * Outcomes passed to the send-response methods, numbered 1 to 7; zero names no member.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum TransactionResponse
    {
        Approved = 1,
        Declined = 2,
        BadPin = 3,
        UnableToGoOnline = 4,
        Offline = 5,
        Failed = 6,
        ClearScreenAndError = 7
    }
}
