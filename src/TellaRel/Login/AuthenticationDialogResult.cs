/*
 * Results of three authentication dialogs, each Login, sign-up or Skip; the first enum spells
 * SignUp and the other two spell Signup.
 */
namespace TellaRel.Login
{
    public enum AuthenticationBenefitsDialogResult
    {
        Login,
        SignUp,
        Skip
    }

    public enum AuthenticationChoicesNonSubscriberDialogResult
    {
        Login,
        Signup,
        Skip
    }

    public enum AuthenticationChoicesSubscriberDialogResult
    {
        Login,
        Signup,
        Skip
    }
}
