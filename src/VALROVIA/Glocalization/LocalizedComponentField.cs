/*
 * Binds a serialized Unity component and a member name to that component's field or property,
 * found by reflection, so a localized value can be read or written through GetValue and SetValue.
 * Initialize must run before either call, because the member kind is not serialized and starts as
 * None. When the member's type implements ILocalizable, or is an enumerable of localizable items,
 * Initialize also walks into the value and initializes each nested LocalizedField against its
 * containing object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

using VALROVIA.Core;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using System.Reflection;
using System.Resources;
using System.Collections;


namespace VALROVIA.Glocalization
{
    [Serializable]
    public class LocalizedComponentField
    {
        public LocalizedComponentField(Component component, string name) { this.container = component; this.name = name; }
        public LocalizedComponentField(Component component, string name, string key) { this.container = component; this.name = name; this.key = key; }

        public Component Container { get { return this.container; } }
        public string Name { get { return this.name; } }
        public string Key { get { return this.key; } }

        public Type FieldType
        {
            get {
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
        public bool IsEnumerable { get; private set; }
        /// <summary>
        /// True once Initialize has found a field or property. A null container or an unknown name
        /// leaves it false.
        /// </summary>
        public bool Initialized { get { return this.memberType != LocalizedFieldMemberType.None; } }


        public void Initialize()
        {
            // Initialization of the field/property access & data
            if (this.container != null)
            {
                Type type = this.container.GetType();
                // A field is tried first, so a field wins over a property with the same name. With
                // these flags, Type.GetField does not return private members declared on base
                // classes.
                this.FieldInfo = type.GetField(this.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (this.FieldInfo != null)
                {
                    this.memberType = LocalizedFieldMemberType.Field;
                    // Custom when the member type implements ILocalizable. The enumerable check
                    // runs only otherwise, so the two modes never both hold.
                    this.LocalizableMode = GlocalizationUtils.Implements(this.FieldInfo.FieldType, typeof(ILocalizable)) ? LocalizableType.Custom : LocalizableType.None;
                    this.IsEnumerable = this.LocalizableMode == LocalizableType.None ? GlocalizationUtils.IsEnumerableLocalizable(this.FieldInfo.FieldType) : false;
                }
                else
                {
                    this.PropertyInfo = type.GetProperty(this.name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (this.PropertyInfo != null)
                    {
                        this.memberType = LocalizedFieldMemberType.Property;
                        this.LocalizableMode = GlocalizationUtils.Implements(this.PropertyInfo.PropertyType, typeof(ILocalizable)) ? LocalizableType.Custom : LocalizableType.None;
                        this.IsEnumerable = this.LocalizableMode == LocalizableType.None ? GlocalizationUtils.IsEnumerableLocalizable(this.PropertyInfo.PropertyType) : false;
                    }
                }
            }

            // Uses the value current at call time. Each element is cast to ILocalizable, and its
            // LocalizedFields are initialized against that element with no path, so any error
            // names only the field.
            if (this.IsEnumerable)
            {
                object obj = this.GetValue();
                foreach (object inner in obj as IEnumerable)
                {
                    ILocalizable innerLocalizable = inner as ILocalizable;
                    foreach (LocalizedField innerField in innerLocalizable.LocalizedFields) { innerField.InitializeHierarchy(innerLocalizable); }
                }
            }

            if (this.LocalizableMode == LocalizableType.Custom)
            {
                ILocalizable localizable = this.LocalizableValue;
                // The nested fields take the member's current value as their container, so
                // replacing that value later leaves them bound to the old object.
                foreach (LocalizedField field in localizable.LocalizedFields) { field.InitializeHierarchy(localizable); }
            }
        }

        public void SetValue(object value)
        {
            switch (this.memberType)
            {
                // Setting or reading before a successful Initialize throws
                // InvalidOperationException.
                case LocalizedFieldMemberType.None: throw new InvalidOperationException("Impossible to set a value: the field was not properly initialized");
                case LocalizedFieldMemberType.Field: this.FieldInfo.SetValue(this.container, value); break;
                case LocalizedFieldMemberType.Property: this.PropertyInfo.SetValue(this.container, value); break;
            }
        }

        public object GetValue()
        {
            switch (this.memberType)
            {
                case LocalizedFieldMemberType.None: throw new InvalidOperationException("Impossible to set a value: the field was not properly initialized");
                case LocalizedFieldMemberType.Field: return this.FieldInfo.GetValue(this.container);
                case LocalizedFieldMemberType.Property: return this.PropertyInfo.GetValue(this.container);
            }
            return null;
        }

        /// <summary>
        /// FormerlySerializedAs lets Unity read data saved under the names component or obj into
        /// this field.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("component")]
        [FormerlySerializedAs("obj")]
        private Component container;

        [SerializeField] public string name;
        [SerializeField] private string key;

        /// <summary>
        /// Not serialized, so every deserialized instance starts as None until Initialize runs.
        /// </summary>
        private LocalizedFieldMemberType memberType = LocalizedFieldMemberType.None;
    }
}
