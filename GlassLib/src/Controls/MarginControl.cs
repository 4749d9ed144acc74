/*
 * Fills its area with black while desktop composition is on for its parent form. Otherwise it
 * paints the theme's active or inactive border brush, depending on whether that form holds focus.
 * OnCompositionChanged refreshes the cached composition flag and background colour, then reuses
 * OnParentActivateChanged to trigger a repaint. Mouse hit tests over the control fall through to
 * the window beneath it.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace GlassLib.Controls
{
    public class MarginControl : Control
    {
        /// <summary>
        /// Cached composition state read by OnPaint and OnParentActivateChanged; it stays false
        /// until OnCompositionChanged first runs.
        /// </summary>
        private Boolean m_fCompositionEnabled;
        private Form m_frmParent;
        private IContainer components;

        public MarginControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();

            DoubleBuffered = true;
            Enabled = false;
            TabStop = false;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // The parent form is looked up again on every re-parenting, and OnCompositionChanged
            // and OnPaint both use it.
            m_frmParent = Helper.GetParentForm(this);
        }

        internal void OnCompositionChanged(Object sender, DwmEventArgs e)
        {
            // This must be set before the colour choice and the call below, because both read it.
            m_fCompositionEnabled = Dwm.Glass[m_frmParent].Enabled;

            if (m_fCompositionEnabled)
                BackColor = System.Drawing.Color.Black;
            else
                BackColor = System.Drawing.SystemColors.Control;

            // Null is passed because the handler never reads its event arguments.
            OnParentActivateChanged(sender, null);
        }

        internal void OnParentActivateChanged(Object sender, EventArgs e)
        {
            // With composition on, the black background is left as it is, so no repaint is
            // requested.
            if (!m_fCompositionEnabled)
                Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!m_fCompositionEnabled)
            {
                if (m_frmParent.ContainsFocus)
                {
                    // A fully transparent colour skips the fill and leaves the
                    // SystemColors.Control background showing.
                    if (UxTheme.m_crBorderActive.A > 0)
                        e.Graphics.FillRectangle(UxTheme.m_sbBorderActive, e.ClipRectangle);
                }
                else
                {
                    if (UxTheme.m_crBorderInactive.A > 0)
                        e.Graphics.FillRectangle(UxTheme.m_sbBorderInactive, e.ClipRectangle);
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Answering HTTRANSPARENT sends mouse input over this control to the window under it
            // instead.
            if (m.Msg == 0x0084 /* WM_NCHITTEST */)
                m.Result = GlassLib.Internal.NativeMethods.HTTRANSPARENT;
            else
                base.WndProc(ref m);
        }
    }
}
