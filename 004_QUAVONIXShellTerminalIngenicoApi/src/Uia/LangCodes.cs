/*
 * Languages keyed by explicit numeric codes rather than positions, so the values must stay as
 * given.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public enum LangCodes
    {
        English = 1033,
        
        Spanish = 2058,

        French = 3084
    }
}
