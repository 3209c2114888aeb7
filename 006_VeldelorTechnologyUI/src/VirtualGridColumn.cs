/*
 * Holds a grid column's width and header text, with no validation.
 */
using Veldelor.Technology;
using System.Windows.Forms;

namespace Veldelor.Technology.UI
{
    public class VirtualGridColumn
    {
        public int Width { get; set; }
        public string HeaderText { get; set; }
    }
}
