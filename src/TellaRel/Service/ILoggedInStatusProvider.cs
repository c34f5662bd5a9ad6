/*
 * Primary-usage categories, plus a provider of logged-in and stub-user status flags.
 */
namespace TellaRel.Service
{
    public enum PrimaryUsage {
        youngstudent,
        student,
        teacher,
        social,
        business,
    }
    public interface ILoggedInStatusProvider
    {
        bool IsUserLoggedIn { get; }
        bool IsStubUser { get; } 
    }
}
