namespace TalreLin.AccountServices.Login
{
    public enum UserType
    {
        Parent,
        Teacher,
        TemporaryUser,
        Student
    }

    /// <summary>
    /// The kind of account signed in to the user backend.
    /// </summary>
    public interface IUserTypeManager
    {
        UserType UserType { get; }
    }
}
