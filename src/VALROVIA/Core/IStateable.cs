namespace VALROVIA.Core
{
    /// <summary>
    /// Something whose state can be read and put back.
    /// </summary>
    public interface IStateable<T>
    {
        T GetState();
        void SetState(T state);
    }
}
