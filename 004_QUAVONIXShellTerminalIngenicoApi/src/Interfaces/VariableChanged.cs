/*
 * Reports a variable id together with its new string value.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void VariableChanged(int variableId, string variableValue);
}
