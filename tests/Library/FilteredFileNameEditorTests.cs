/*
 * Checks that a settings property marked with FileNameFilter, shown in a PropertyGrid, gets
 * FilteredFileNameEditor as its UI editor while keeping its value, its filter attribute and a
 * working setter. FileNameView wraps each property of the settings object in a
 * CustomPropertyDescriptor whose EditorFunc chooses the editor. The test shows the grid on a
 * Desktop, climbs to the grid's root item and finds the property row by its label.
 */
namespace Veldelor.Tests.Library
{
    using System;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Linq;
    using System.Windows.Forms;
    using Veldelor.Technology.UI.ComponentModel;
    using Veldelor.Tests.Support;
    using Xunit;

    public class FilteredFileNameEditorTests
    {
        public class Settings
        {
            [FileNameFilter("log", "Trace logs")]
            public string TraceFile { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// What a caller shows in the grid: the settings' properties, each wrapped so that one with
        /// a file name filter is edited with the filtered file name editor.
        /// </summary>
        private class FileNameView : CustomTypeDescriptor
        {
            /// <summary>
            /// The base descriptor is the object's own, taken from its provider, so the properties
            /// and attributes are the ones the type declares.
            /// </summary>
            public FileNameView(object settings) : base(TypeDescriptor.GetProvider(settings).GetTypeDescriptor(settings))
            {
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The filtered editor is returned only when a UITypeEditor is asked for and the
                // property has a FileNameFilterAttribute. Any other editor type, and the Name
                // property, which has no filter, fall through to the property's own GetEditor.
                return new PropertyDescriptorCollection(base.GetProperties(attributes).Cast<PropertyDescriptor>().Select(property => new CustomPropertyDescriptor(property)
                {
                    EditorFunc = type => (type == typeof(UITypeEditor)) && property.Attributes.OfType<FileNameFilterAttribute>().Any() ? new FilteredFileNameEditor() : property.GetEditor(type),
                }).ToArray());
            }
        }

        [Fact]
        public void APropertyWithAFilterIsEditedInThePropertyGridWithTheFilteredFileNameEditor()
        {
            var settings = new Settings { TraceFile = "/tmp/trace.log", Name = "rtu" };
            var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = new FileNameView(settings) };
            var form = new Form();
            form.Controls.Add(grid);
            using (var desktop = new Desktop(form))
            {
                // SelectedGridItem can sit at any depth, so the loop follows Parent links up to
                // the root. The root's children are categories, and one SelectMany below them are
                // the property rows, keyed by label; ToDictionary throws if two rows share a
                // label.
                var root = grid.SelectedGridItem;
                while (root.Parent != null)
                {
                    root = root.Parent;
                }
                var items = root.GridItems.Cast<GridItem>().SelectMany(category => category.GridItems.Cast<GridItem>()).ToDictionary(item => item.Label);

                var traceFile = items["TraceFile"];
                Assert.Equal("/tmp/trace.log", traceFile.Value);
                Assert.IsType<FilteredFileNameEditor>(traceFile.PropertyDescriptor.GetEditor(typeof(UITypeEditor)));
                var filter = traceFile.PropertyDescriptor.Attributes.OfType<FileNameFilterAttribute>().Single();
                Assert.Equal("log Trace logs", filter.Extension + " " + filter.Description);

                // Writing through the grid's descriptor must change the wrapped settings object
                // itself, not a copy held by the view.
                traceFile.PropertyDescriptor.SetValue(settings, "/tmp/other.log");
                Assert.Equal("/tmp/other.log", settings.TraceFile);
            }
        }
    }
}
