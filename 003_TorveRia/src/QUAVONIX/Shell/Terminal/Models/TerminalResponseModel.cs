/*
 * An empty model class with only a parameterless constructor.
 */
namespace QUAVONIX.Shell.Terminal.Models
{
    public class TerminalResponseModel
    {
        public TerminalResponseModel()
        { }
    }
}
