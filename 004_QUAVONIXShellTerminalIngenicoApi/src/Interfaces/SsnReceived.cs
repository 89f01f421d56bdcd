/*
 * Passes a single ssn string to the subscriber.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void SsnReceived(string ssn);
}
