/*
 * Event callback whose ref number and string let the handler write values back.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public delegate void DirectIoEvent(int eventnumber, ref int pdata, ref string pstring);
}
