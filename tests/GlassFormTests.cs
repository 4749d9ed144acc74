/*
 * Shows a GlassReadyForm under Mono, drives GlassLib through its per-form registries Dwm.Glass and
 * Dwm.Events, then reads back what the library passed to the native dwmapi and uxtheme exports.
 * The extra exports declared here report the last margins, themed text and text options those
 * libraries received, and DwmEnableComposition switches composition before a
 * WM_DWMCOMPOSITIONCHANGED is sent. Send and HitTest deliver window messages by reflection,
 * through Mono's internal XplatUI and through the form's NativeWindow hook. Each test creates and
 * disposes its own form, and composition is turned back on in a finally block so later tests start
 * with glass available.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GlassLib;
using GlassLib.Controls;
using Xunit;

namespace Tests
{
    // Glass-ready forms and the glass label under Mono and Xvfb, with the dwmapi/uxtheme stand-in from stubs/.
    public class GlassFormTests
    {
        /// <summary>
        /// Mirrors the native DTTOPTS structure field for field in sequential layout, so the copy
        /// written by UxThemeStandInLastOptions lines up and its marshalled size is the dwSize the
        /// label is expected to fill in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DttOpts
        {
            public uint dwSize, dwFlags, crText, crBorder, crShadow;
            public int iTextShadowType, ptX, ptY, iBorderSize, iFontPropId, iColorPropId, iStateId, fApplyOverlay, iGlowSize;
            public IntPtr pfnDrawTextCallback, lParam;
        }

        /// <summary>
        /// Takes 0 to turn desktop composition off and 1 to turn it on, as the tests use it.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmEnableComposition(uint uCompositionAction);

        /// <summary>
        /// Writes the margins last set through the library and returns the window they were set on.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern IntPtr DwmStandInLastMargins(out DwmMargins margins);

        /// <summary>
        /// Copies the last drawn text into text, at most cchMax characters, and returns its length.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int UxThemeStandInLastText(StringBuilder text, int cchMax);

        [DllImport("uxtheme.dll")]
        static extern void UxThemeStandInLastOptions(out DttOpts options, out DwmRect rect);

        // Sends a window message through Mono's window system, as Windows' SendMessage would.
        static IntPtr Send(Control c, int msg, IntPtr lParam)
        {
            // Msg and XplatUI are internal to Mono's System.Windows.Forms, so they are looked up
            // by name, and SendMessage is chosen by its four parameter types; the int message
            // becomes a Msg through Enum.ToObject.
            Assembly forms = typeof(Control).Assembly;
            Type msgType = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo send = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            return (IntPtr)send.Invoke(null, new object[] { c.Handle, Enum.ToObject(msgType, msg), IntPtr.Zero, lParam });
        }

        // Mono keeps only the control's own answer to a sent message, so the form's hook is asked directly.
        static int HitTest(Form form, Point client)
        {
            // 0x84 is WM_NCHITTEST, whose lParam holds screen coordinates with y in the high word
            // and x in the low 16 bits; masking x keeps a negative x from spilling into y. A point
            // at (100, 200) gives 200 << 16 | 100.
            Point p = form.PointToScreen(client);
            object[] args = { Message.Create(form.Handle, 0x84, IntPtr.Zero, new IntPtr(p.Y << 16 | (p.X & 0xFFFF))) };
            // WndProc is protected, so it is invoked by reflection on the form's NativeWindow from
            // Dwm.Events. Message is a struct, so the hook's Result is read from the args array it
            // was written back into, not from a local copy.
            typeof(NativeWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Dwm.Events[form], args);
            return ((Message)args[0]).Result.ToInt32();
        }

        static GlassReadyForm ShowForm()
        {
            GlassReadyForm form = new GlassReadyForm();
            form.Show();
            // DoEvents handles the messages queued by Show, so the handle exists and the strips
            // are laid out before a test reads them.
            Application.DoEvents();
            return form;
        }

        static Control Strip(Form form, string name)
        {
            return form.Controls[name];
        }

        static DwmMargins LastMargins(Form form)
        {
            DwmMargins m;
            // Checking the returned window ties the margins to this form rather than to a form
            // from another test.
            Assert.Equal(form.Handle, DwmStandInLastMargins(out m));
            return m;
        }

        [Fact]
        public void MarginsSizeAndPlaceTheFourStrips()
        {
            using (GlassReadyForm form = ShowForm())
            {
                // The client size is taken before margins are set, and the strips lie along its
                // edges; with a width of 300, the 10-wide right strip would start at x 290.
                Size client = form.ClientSize;
                Dwm.Glass[form].Margins = new DwmMargins(8, 10, 20, 6);
                Assert.Equal(new DwmMargins(8, 10, 20, 6), LastMargins(form));
                Assert.Equal(new Rectangle(0, 0, 8, client.Height), Strip(form, "mgnLeft").Bounds);
                Assert.Equal(new Rectangle(client.Width - 10, 0, 10, client.Height), Strip(form, "mgnRight").Bounds);
                Assert.Equal(new Rectangle(0, 0, client.Width, 20), Strip(form, "mgnTop").Bounds);
                Assert.Equal(new Rectangle(0, client.Height - 6, client.Width, 6), Strip(form, "mgnBottom").Bounds);

                Dwm.Glass[form].Margins = DwmMargins.EntireWindow;
                Assert.Equal(client.Width, Strip(form, "mgnLeft").Width);
                // With entire-window margins the left strip alone covers the client width, and the
                // other three must collapse to zero for this sum to be 0.
                Assert.Equal(0, Strip(form, "mgnRight").Width + Strip(form, "mgnTop").Height + Strip(form, "mgnBottom").Height);
            }
        }

        [Fact]
        public void CompositionOffPaintsTheThemeBorderAndOnGivesGlassBack()
        {
            using (GlassReadyForm form = ShowForm())
            {
                Dwm.Glass[form].Margins = new DwmMargins(8, 10, 20, 6);
                // Counts MarginsChanged from here on: turning composition off must set no margins,
                // and turning it back on must set them exactly once.
                int marginsSet = 0;
                Dwm.Events[form].MarginsChanged += (s, e) => marginsSet++;
                try
                {
                    // The composition flag is changed first, and then WM_DWMCOMPOSITIONCHANGED
                    // (0x031E) is sent by hand so the form reacts to the new state.
                    DwmEnableComposition(0);
                    Send(form, 0x031E, IntPtr.Zero);
                    Control left = Strip(form, "mgnLeft");
                    Assert.Equal(SystemColors.Control, left.BackColor);
                    Assert.Equal(0, marginsSet);
                    using (Bitmap bmp = new Bitmap(left.Width, left.Height))
                    {
                        left.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                        // The stand-in's theme: active border 0x00D1B499, inactive 0x00DBCDBF (COLORREF).
                        Color expected = form.ContainsFocus ? Color.FromArgb(0x99, 0xB4, 0xD1) : Color.FromArgb(0xBF, 0xCD, 0xDB);
                        // ToArgb is compared because Color equality also weighs the colour's name.
                        // Pixel (2, 2) lies inside the 8-wide left strip, and which border colour
                        // it must show depends on whether the form has focus.
                        Assert.Equal(expected.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
                    }
                }
                finally
                {
                    // Restored in finally so a failed assert does not leave composition off for
                    // later tests.
                    DwmEnableComposition(1);
                }
                Send(form, 0x031E, IntPtr.Zero);
                // Black is what the strips show while glass is on, against SystemColors.Control
                // while it was off.
                Assert.Equal(Color.Black, Strip(form, "mgnTop").BackColor);
                Assert.Equal(1, marginsSet);
                Assert.Equal(new DwmMargins(8, 10, 20, 6), LastMargins(form));

                // Whole-window glass comes back whole-window, and its strip still covers the client after a resize.
                Dwm.Glass[form].Margins = DwmMargins.EntireWindow;
                DwmEnableComposition(0);
                Send(form, 0x031E, IntPtr.Zero);
                DwmEnableComposition(1);
                Send(form, 0x031E, IntPtr.Zero);
                Assert.Equal(DwmMargins.EntireWindow, LastMargins(form));
                // Growing the form by 42 widens the client, and the whole-window strip must follow
                // it.
                form.Width += 42;
                Assert.Equal(form.ClientSize.Width, Strip(form, "mgnLeft").Width);
            }
        }

        [Fact]
        public void StripsPassHitsOnAndTheGlassDragsTheForm()
        {
            using (GlassReadyForm form = ShowForm())
            {
                Dwm.Glass[form].Margins = new DwmMargins(8, 10, 20, 6);
                // -1 is HTTRANSPARENT: a strip passes hit tests on to the form beneath it.
                Assert.Equal(-1, Send(Strip(form, "mgnTop"), 0x84, IntPtr.Zero).ToInt32());
                // 2 is HTCAPTION, so pressing there drags the form. (3, 50) lies in the 8-wide
                // left strip and (50, Height - 1) in the 6-high bottom strip, while (50, 50) lies
                // below the 20-high top strip and right of the left one.
                Assert.Equal(2, HitTest(form, new Point(3, 50)));
                Assert.Equal(2, HitTest(form, new Point(50, form.ClientSize.Height - 1)));
                Assert.NotEqual(2, HitTest(form, new Point(50, 50)));
                Dwm.Glass[form].Margins = DwmMargins.EntireWindow;
                Assert.Equal(2, HitTest(form, new Point(50, 50)));
                // With DragExtendedArea off, a point inside a glass strip is no longer answered as
                // caption.
                Dwm.Glass[form].DragExtendedArea = false;
                Assert.NotEqual(2, HitTest(form, new Point(3, 50)));
            }
        }

        [Fact]
        public void GlassLabelDrawsThemeTextInItsColourAndGlow()
        {
            using (Form form = new Form())
            using (GlassLabel label = new GlassLabel { Text = "Glow", ForeColor = Color.Red, Size = new Size(80, 20) })
            using (Bitmap bmp = new Bitmap(80, 20))
            {
                form.Controls.Add(label);
                // The label is never shown; DrawToBitmap makes it paint, and that paint's text and
                // options are what the exports below report.
                label.DrawToBitmap(bmp, new Rectangle(0, 0, 80, 20));
                StringBuilder text = new StringBuilder(16);
                // The buffer holds 16 characters, but only the returned length of 4 is read.
                Assert.Equal(4, UxThemeStandInLastText(text, 16));
                Assert.Equal("Glow", text.ToString(0, 4));
                DttOpts opts;
                DwmRect rect;
                UxThemeStandInLastOptions(out opts, out rect);
                // COLORREF order is 0x00BBGGRR, so the low byte 0xFF is red; the test also expects
                // the high byte to be 0xFF.
                Assert.Equal(0xFF0000FFu, opts.crText);
                // 0x1, 0x400 and 0x800 are DTT_TEXTCOLOR, DTT_APPLYOVERLAY and DTT_GLOWSIZE, so
                // the first draw passes colour, overlay and glow size.
                Assert.Equal(0x1u | 0x400u | 0x800u, opts.dwFlags);
                Assert.Equal((uint)Marshal.SizeOf(typeof(DttOpts)), opts.dwSize);
                Assert.Equal(new Rectangle(0, 0, 80, 20), (Rectangle)rect);

                label.GlowSize = 12;
                label.DrawToBitmap(bmp, new Rectangle(0, 0, 80, 20));
                UxThemeStandInLastOptions(out opts, out rect);
                // With GlowSize 12 the flags gain 0x2000, DTT_COMPOSITED, and the glow size and
                // overlay switch are passed through.
                Assert.Equal(0x1u | 0x400u | 0x800u | 0x2000u, opts.dwFlags);
                Assert.Equal(12, opts.iGlowSize);
                Assert.Equal(1, opts.fApplyOverlay);
            }
        }
    }
}
