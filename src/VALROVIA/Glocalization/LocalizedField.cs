/*
 * Describes one localized member of an ILocalizable object by name and key, resolving it by
 * reflection to a field or property of that object so its value can be read and written. Fields
 * built without a container are resolved lazily by InitializeHierarchy, which an owner calls with
 * itself. That method then recurses into ILocalizable values and enumerables of them, building a
 * dotted path for error messages. A name that matches no member makes InitializeHierarchy throw.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

using VALROVIA.Core;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using System.Resources;
using System.Collections;

using UI.Core;

namespace VALROVIA.Glocalization
{
    [Serializable]
    public class LocalizedField
    {
        public LocalizedField(string name) { this.name = name; }
        public LocalizedField(string name, string key) { this.name = name; this.key = key; }
        /// <summary>
        /// Resolves against the container at once. The other constructors leave the field
        /// unresolved until InitializeHierarchy.
        /// </summary>
        public LocalizedField(ILocalizable container, string name, string key)
        {
            this.name = name;
            this.key = key;
            this.InitializeSelf(container);
        }

        public ILocalizable Container { get; private set; }
        public string Name { get { return this.name; } }
        public string Key { get { return this.key; } }

        public Type FieldType
        {
            get
            {
                switch (this.memberType)
                {
                    case LocalizedFieldMemberType.None: return null;
                    case LocalizedFieldMemberType.Field: return this.FieldInfo.FieldType;
                    case LocalizedFieldMemberType.Property: return this.PropertyInfo.PropertyType;
                }
                return null;
            }
        }

        public FieldInfo FieldInfo { get; private set; }
        public PropertyInfo PropertyInfo { get; private set; }
        public LocalizableType LocalizableMode { get; private set; }
        public ILocalizable LocalizableValue { get { return this.GetValue() as ILocalizable; } }
        /// <summary>
        /// Requires both a member kind and its reflection info.
        /// </summary>
        public bool IsInitialized { get { return this.memberType != LocalizedFieldMemberType.None && (this.FieldInfo != null || this.PropertyInfo != null); } }
        public bool IsEnumerable { get; private set; }

        private void InitializeSelf(ILocalizable container)
        {
            this.Container = container;

            // Initialization of the field/property access & data
            Type type = container.GetType();
            // The lookup goes through TypeUtils with the container's runtime type and its base
            // type. A field is tried before a property of the same name.
            this.FieldInfo = TypeUtils.GetField(type, this.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, true, type.BaseType);
            if (this.FieldInfo != null)
            {
                this.memberType = LocalizedFieldMemberType.Field;
                this.LocalizableMode = GlocalizationUtils.Implements(this.FieldInfo.FieldType, typeof(ILocalizable)) ? LocalizableType.Custom : LocalizableType.None;
                this.IsEnumerable = this.LocalizableMode == LocalizableType.None ? GlocalizationUtils.IsEnumerableLocalizable(this.FieldInfo.FieldType) : false;
                return;
            }

            this.PropertyInfo = TypeUtils.GetProperty(type, this.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, true, type.BaseType);
            if (this.PropertyInfo != null)
            {
                this.memberType = LocalizedFieldMemberType.Property;
                this.LocalizableMode = GlocalizationUtils.Implements(this.PropertyInfo.PropertyType, typeof(ILocalizable)) ? LocalizableType.Custom : LocalizableType.None;
                this.IsEnumerable = this.LocalizableMode == LocalizableType.None ? GlocalizationUtils.IsEnumerableLocalizable(this.PropertyInfo.PropertyType) : false;
                return;
            }

            // Nothing was found, so memberType is reset to None; IsInitialized is then false and
            // InitializeHierarchy throws.
            this.memberType = LocalizedFieldMemberType.None;
        }

        public void InitializeHierarchy(ILocalizable container, string path = null)
        {
            // A field that is already resolved keeps its first container. A later call with
            // another container only re-runs the recursion below.
            if (!this.IsInitialized) { this.InitializeSelf(container); }
            if (!this.IsInitialized)
            {
                // path holds the names above this field, so the message shows the whole route, for
                // example "root.items.[2].label".
                if (path != null) { throw new InvalidOperationException("The field path is invalid: " + path + this.name); }
                else { throw new InvalidOperationException("The field with name " + this.name + " cannot be found in Localizable object " + container); }
            }

            if (this.IsEnumerable)
            {
                object obj = this.GetValue();
                int index = 0;
                // Elements are read from the current value, and each element's fields are resolved
                // against that element.
                foreach (object inner in obj as IEnumerable)
                {
                    ILocalizable innerLocalizable = inner as ILocalizable;
                    foreach (LocalizedField innerField in innerLocalizable.LocalizedFields)
                    {
                        // With no root path, path stays null or empty at every depth, so the error
                        // message falls back to naming the field. A path is the prefix before a
                        // field's own name, and index counts the elements.
                        innerField.InitializeHierarchy(innerLocalizable, string.IsNullOrEmpty(path) ? path : (path + this.name + ".[" + index + "]."));
                    }
                    // index counts every element, so the bracketed number in a path is the
                    // element's position in enumeration order.
                    index++;
                }
            }

            if (this.LocalizableMode == LocalizableType.Custom)
            {
                ILocalizable localizable = this.LocalizableValue;
                foreach (LocalizedField field in localizable.LocalizedFields)
                {
                    // With path "root." and this field named title, the nested fields get
                    // "root.title.". With a null or empty path the prefix stays empty.
                    field.InitializeHierarchy(localizable, string.IsNullOrEmpty(path) ? path : (path + this.name + "."));
                }
            }
        }

        public void SetValue(object value)
        {
            switch (this.memberType)
            {
                // SetValue and GetValue throw when the field has not been resolved.
                case LocalizedFieldMemberType.None: throw new InvalidOperationException("Impossible to set a value: the field was not properly initialized");
                case LocalizedFieldMemberType.Field: this.FieldInfo.SetValue(this.Container, value); break;
                case LocalizedFieldMemberType.Property: this.PropertyInfo.SetValue(this.Container, value); break;
            }
        }

        public object GetValue()
        {
            switch (this.memberType)
            {
                case LocalizedFieldMemberType.None: throw new InvalidOperationException("Impossible to set a value: the field was not properly initialized");
                case LocalizedFieldMemberType.Field: return this.FieldInfo.GetValue(this.Container);
                case LocalizedFieldMemberType.Property: return this.PropertyInfo.GetValue(this.Container);
            }
            return null;
        }

        /// <summary>
        /// Appends base ToString, which for this class gives the type's full name.
        /// </summary>
        public override string ToString() { return this.name + " " + base.ToString(); }

        [SerializeField] private string name;
        [SerializeField] private string key;

        /// <summary>
        /// Not serialized, so a deserialized field starts unresolved and needs InitializeHierarchy.
        /// </summary>
        private LocalizedFieldMemberType memberType = LocalizedFieldMemberType.None;
    }
}
