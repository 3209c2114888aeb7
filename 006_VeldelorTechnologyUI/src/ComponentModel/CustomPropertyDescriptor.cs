/*
 * Wraps an existing PropertyDescriptor and passes every value and metadata query through to it,
 * while letting callers swap the editor and type converter by assigning delegates. When EditorFunc
 * or ConverterFunc is unset, the base PropertyDescriptor behaviour is used instead, and that
 * behaviour is built from the wrapped descriptor's attributes.
 */
using System;
using System.ComponentModel;

namespace Veldelor.Technology.UI.ComponentModel
{
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// The wrapped descriptor, which receives each get, set, reset and serialization query
        /// unchanged.
        /// </summary>
        private PropertyDescriptor mParent;
        /// <summary>
        /// Passing parent to the base copies its name and attributes, so base.GetEditor and
        /// base.Converter fall back on the parent's metadata.
        /// </summary>
        public CustomPropertyDescriptor(PropertyDescriptor parent)
            : base(parent)
        {
            mParent = parent;
        }
        public override bool CanResetValue(object component)
        {
            return mParent.CanResetValue(component);
        }

        public override Type ComponentType
        {
            get { return mParent.ComponentType; }
        }

        public override object GetValue(object component)
        {
            return mParent.GetValue(component);
        }

        public override bool IsReadOnly
        {
            get { return mParent.IsReadOnly; }
        }

        public override Type PropertyType
        {
            get { return mParent.PropertyType; }
        }

        public override void ResetValue(object component)
        {
            mParent.ResetValue(component);
        }

        public override void SetValue(object component, object value)
        {
            mParent.SetValue(component, value);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return mParent.ShouldSerializeValue(component);
        }
        public override object GetEditor(Type editorBaseType)
        {
            // The delegate receives the requested editor base type, and its result is returned as
            // is, including null.
            if(EditorFunc != null)
            {
                return EditorFunc(editorBaseType);
            }
            return base.GetEditor(editorBaseType);
        }
        public Func<Type, object> EditorFunc { get; set; }
        public Func<TypeConverter> ConverterFunc;
        public override TypeConverter Converter
        {
            get
            {
                // The delegate is called on every read of Converter, so it may hand out a new
                // converter each time.
                if (ConverterFunc != null)
                {
                    return ConverterFunc();
                }
                return base.Converter;
            }
        }
    }
}
