using System;
using System.Reflection;

namespace VALROVIA.Core
{
    public static class TypeUtils
    {
        /// <summary>
        /// The field of the type, then, when recursive, of baseType and its own base types, so
        /// private members of base types are found.
        /// </summary>
        public static FieldInfo GetField(Type type, string name, BindingFlags flags, bool recursive, Type baseType)
        {
            FieldInfo field = type.GetField(name, flags);
            for (Type t = baseType; field == null && recursive && t != null; t = t.BaseType)
            {
                field = t.GetField(name, flags);
            }
            return field;
        }

        public static PropertyInfo GetProperty(Type type, string name, BindingFlags flags, bool recursive, Type baseType)
        {
            PropertyInfo property = type.GetProperty(name, flags);
            for (Type t = baseType; property == null && recursive && t != null; t = t.BaseType)
            {
                property = t.GetProperty(name, flags);
            }
            return property;
        }
    }
}

namespace UI.Core
{
}
