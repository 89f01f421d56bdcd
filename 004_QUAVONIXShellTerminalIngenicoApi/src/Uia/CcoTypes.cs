/*
 * Zero-based ids, one per device kind, from line display through signature capture.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public enum CcoTypes
    {
        CcoTypeLineDisplay = 0,
        CcoTypeMsr = 1,
        CcoTypePinPad = 2,
        CcoTypeSigCap = 3
    }
}
