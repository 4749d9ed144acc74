using System.Windows.Forms;

namespace GlassLib
{
    public static class Helper
    {
        /// <summary>
        /// The form the control sits on, or null while it sits on none.
        /// </summary>
        public static Form GetParentForm(Control control)
        {
            return control.FindForm();
        }
    }
}
