/*
 * Provides a file picker for the property grid that limits the open dialog to the extensions
 * declared by FileNameFilterAttribute entries on the edited property. EditValue gathers the
 * attributes first, and InitializeDialog then turns them into the dialog's filter string, keeping
 * the dialog so later edits can refresh its filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;

namespace Veldelor.Technology.UI.ComponentModel
{
    public class FilteredFileNameEditor : System.Windows.Forms.Design.FileNameEditor
    {
        private List<FileNameFilterAttribute> mFilters;
        private OpenFileDialog mDialog;
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            mFilters = new List<FileNameFilterAttribute>();
            // The attributes are read anew on each edit, so one editor instance can serve
            // properties with different filters.
            mFilters.AddRange(context.PropertyDescriptor.Attributes.OfType<FileNameFilterAttribute>());
            // The base builds and initializes its dialog once, so later edits initialize it again.
            if (mDialog != null)
            {
                InitializeDialog(mDialog);
            }
            return base.EditValue(context, provider, value);            
        }
        protected override void InitializeDialog(OpenFileDialog openFileDialog)
        {
            base.InitializeDialog(openFileDialog);
            mDialog = openFileDialog;
            // With no attributes, the filter set by the base initialization is left in place.
            if(mFilters.Count > 0)
            {
                var sb = new StringBuilder();
                foreach(var filter in mFilters)
                {
                    // For example, Description "Images" and Extension "png" give "Images
                    // (*.png)|*.png|", and the final bar is trimmed after the loop.
                    sb.AppendFormat("{0} (*.{1})|*.{1}|", filter.Description, filter.Extension);
                }
                openFileDialog.Filter = sb.ToString().TrimEnd('|');
            }
        }
    }
}
