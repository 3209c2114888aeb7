namespace Veldelor.Technology.UI.ComponentModel
{
    using System;

    /// <summary>
    /// Declares a file type filter for a field or property. The extension and description are
    /// stored exactly as passed, with no checks and with null kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FileNameFilterAttribute : Attribute
    {
        private string descriptionString;
        private string extensionString;

        public FileNameFilterAttribute(string extension, string description)
        {
            this.extensionString = extension;
            this.descriptionString = description;
        }

        public string Extension
        {
            get
            {
                return this.extensionString;
            }
            private set
            {
                this.extensionString = value;
            }
        }

        public string Description
        {
            get
            {
                return this.descriptionString;
            }
            private set
            {
                this.descriptionString = value;
            }
        }
    }
}
