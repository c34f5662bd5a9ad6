/*
 * Tells by reflection whether a type is a collection of ILocalizable; string is rejected first
 * because it is an IEnumerable of char.
 */
using System;
using System.Collections;
using System.Linq;

namespace VALROVIA.Glocalization
{
    public static class GlocalizationUtils
    {
        public static bool Implements(Type type, Type interfaceType)
        {
            return interfaceType.IsAssignableFrom(type);
        }

        /// <summary>
        /// True for a collection whose elements are ILocalizable.
        /// </summary>
        public static bool IsEnumerableLocalizable(Type type)
        {
            if (type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }
            // Arrays give their element type, other types the argument of the first IEnumerable<T>
            // among their interfaces or the type itself, so List<X> gives X, while a non-generic
            // ArrayList gives null and so false.
            Type elementType = type.IsArray
                ? type.GetElementType()
                : type.GetInterfaces().Append(type)
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0])
                    .FirstOrDefault();
            return elementType != null && Implements(elementType, typeof(ILocalizable));
        }
    }
}
