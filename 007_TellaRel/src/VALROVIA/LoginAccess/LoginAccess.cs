namespace VALROVIA.LoginAccess
{
    public enum UserType
    {
        Parent,
        Teacher,
        TemporaryUser,
        Student
    }

    /// <summary>
    /// The kind of account signed in.
    /// </summary>
    public interface IUserTypeManager
    {
        UserType UserType { get; }
    }

    /// <summary>
    /// The account signed in to the user backend: for a student, its UserStudentInfo.
    /// </summary>
    public interface ILoginAccessController
    {
        object CurrentUser { get; }
    }
}
