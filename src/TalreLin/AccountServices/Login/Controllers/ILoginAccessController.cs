namespace TalreLin.AccountServices.Login.Controllers
{
    /// <summary>
    /// The account signed in to the user backend: for a student, its UserStudentInfo.
    /// </summary>
    public interface ILoginAccessController
    {
        object CurrentUser { get; }
    }
}
