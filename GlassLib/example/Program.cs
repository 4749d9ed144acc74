using System;
using System.Drawing;
using System.Windows.Forms;

using GlassLib;
using GlassLib.Controls;

namespace GlassExample
{
    /// <summary>
    /// A form with a glass frame extended 40 pixels down from the top and 8 on the other sides,
    /// with a glowing label on the top glass.
    /// </summary>
    public class ExampleForm : GlassReadyForm
    {
        public ExampleForm()
        {
            Text = "GlassLib example";
            GlassLabel label = new GlassLabel();
            label.Text = "Glass";
            label.ForeColor = Color.Black;
            label.GlowSize = 10;
            label.Location = new Point(12, 8);
            label.Size = new Size(200, 28);
            Controls.Add(label);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Dwm.Glass[this].Margins = new DwmMargins(8, 8, 40, 8);
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }
}
