/*
 * Delegate for events that pass the ParentGateButton they concern.
 */
namespace TellaRel
{
    public delegate void ParentGateButtonEventHandler(ParentGateButton button);
}
