/*
 * Marks a field or property with a file extension and a description for it, both stored as given
 * by the constructor. The private setters mean other code can read the pair but cannot change it
 * after construction.
 */
namespace Veldelor.Technology.UI.ComponentModel
{
    using System;

    /// <summary>
    /// The attribute can be applied only to fields and properties, not to classes or methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FileNameFilterAttribute : Attribute
    {
        private string mDescription;
        private string mExtension;

        public FileNameFilterAttribute(string extension, string description)
        {
            this.mExtension = extension;
            this.mDescription = description;
        }

        public string Extension
        {
            get
            {
                return this.mExtension;
            }
            private set
            {
                this.mExtension = value;
            }
        }

        public string Description
        {
            get
            {
                return this.mDescription;
            }
            private set
            {
                this.mDescription = value;
            }
        }
    }
}
