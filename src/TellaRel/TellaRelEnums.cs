/*
 * Shared enums: freeplay modes, backend environments with fixed integer values, and the two
 * results of the parents' gate dialog.
 */
namespace TellaRel
{
    public enum FreeplayType
    {
        disabled,
        freeplayAfterIntroFlow,
        freeplayWithoutIntroFlow,
    }

    public enum BackendEnvironment
    {
        production = 0,
        experimental = 1,
        stage = 2,
        qa = 3,
        stub = 4,
    }

    public enum ParentsGateDialogResult
    {
        AgeVerified,
        CloseWithoutVerifyingAge
    }
}
