/*
 * Error callback with result codes and a locus; the handler can write a response back through the
 * ref parameter.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public delegate void ErrorEvent(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse);
}
