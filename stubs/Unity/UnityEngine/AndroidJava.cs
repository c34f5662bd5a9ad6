// Stand-in for the engine's Android bridge (AndroidJavaClass, AndroidJavaObject): there is no Java
// side on this device, so calls reach nothing; lookups give empty objects or default values.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args)
        {
            ClassName = className;
        }

        public string ClassName { get; }

        public void Call(string methodName, params object[] args)
        {
        }

        public T GetStatic<T>(string fieldName) => Empty<T>();

        public void SetStatic<T>(string fieldName, T value)
        {
        }

        public T CallStatic<T>(string methodName, params object[] args) => Empty<T>();

        private T Empty<T>() => typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(ClassName) : default;

        public void Dispose()
        {
        }

        public override string ToString() => ClassName;
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
