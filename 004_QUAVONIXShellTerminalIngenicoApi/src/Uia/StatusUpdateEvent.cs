/*
 * Callback that carries a single integer status value.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public delegate void StatusUpdateEvent(int status);
}
