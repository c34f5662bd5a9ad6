// Stand-ins for the engine's attributes; they only mark code, as in the editor, except
// RequireComponent, which AddComponent follows.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>A field the editor keeps by reference; as SerializeField, it is filled in place of the scene file.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyAttribute : Attribute
    {
    }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        /// <summary>
        /// The header text is dropped in this stub, unlike Unity, whose HeaderAttribute keeps it in
        /// a readonly header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class SpaceAttribute : PropertyAttribute
    {
        /// <summary>
        /// The height is dropped in this stub, unlike Unity, whose SpaceAttribute keeps it in a
        /// readonly height field.
        /// </summary>
        public SpaceAttribute(float height = 8)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null)
        {
            Types = new[] { requiredComponent, requiredComponent2, requiredComponent3 };
        }

        public Type[] Types { get; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
