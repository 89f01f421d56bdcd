/*
 * Internal callback that hands one raw received byte buffer to its subscriber.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi
{
    internal delegate void DataReceived(byte[] data);
}
