/*
 * Provides a form base whose client area is framed by four MarginControl strips that mirror the
 * DWM glass margins. The constructor turns on dragging of the extended area and hooks the margin,
 * composition and non-client rendering events. OnLoad then adds and sizes the strips, marks the
 * form as loaded, replays a composition change and calls RefreshMargins. Margin changes resize the
 * strips through RefreshMargins. Composition changes go to each strip and, while glass is enabled,
 * write margins back from the strip sizes. Activation and deactivation are forwarded to all four
 * strips.
 */
namespace GlassLib.Controls
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class GlassReadyForm : Form
    {
        public GlassReadyForm()
        {
            this.InitializeComponent();

            // register window stuff
            Dwm.Glass[this].DragExtendedArea = true;
            Dwm.Events[this].MarginsChanged += new DwmEventHandler(this.OnMarginsChanged);
            // AddHandlers runs between the subscriptions, and composition and non-client rendering
            // changes share one handler.
            Dwm.Events[this].AddHandlers();
            Dwm.Events[this].CompositionChanged += new DwmEventHandler(this.OnCompositionChanged);
            Dwm.Events[this].NonClientRenderingChanged += new DwmEventHandler(this.OnCompositionChanged);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mgnBottom = new MarginControl();
            this.mgnTop = new MarginControl();
            this.mgnRight = new MarginControl();
            this.mgnLeft = new MarginControl();
            this.SuspendLayout();
            // 
            // mgnBottom
            // 
            this.mgnBottom.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.mgnBottom.BackColor = System.Drawing.Color.Black;
            this.mgnBottom.Location = new Point(0, 264);
            this.mgnBottom.Name = "mgnBottom";
            this.mgnBottom.Size = new Size(284, 0);
            this.mgnTop.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.mgnTop.BackColor = System.Drawing.Color.Black;
            this.mgnTop.Location = new Point(0, 0);
            this.mgnTop.Name = "mgnTop";
            this.mgnTop.Size = new Size(284, 0);
            // 
            // mgnRight
            // 
            this.mgnRight.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.mgnRight.BackColor = System.Drawing.Color.Black;
            this.mgnRight.Location = new Point(284, 0);
            this.mgnRight.Name = "mgnRight";
            this.mgnRight.Size = new Size(0, 264);
            // 
            // mgnLeft
            // 
            this.mgnLeft.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.mgnLeft.BackColor = System.Drawing.Color.Black;
            this.mgnLeft.Location = new Point(0, 0);
            this.mgnLeft.Name = "mgnLeft";
            this.mgnLeft.Size = new Size(0, 264);
            this.mgnLeft.TabIndex = 0;
            // 
            // GlassReadyForm
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 264);
            this.DoubleBuffered = true;
            this.Name = "GlassReadyForm";
            this.ResumeLayout(false);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // CAUTION:
            // Beginning of strange code
            // these controls have to be added and resized after the Form has been loaded
            //   otherwise they are not fully glass ready
            this.Controls.Add(mgnLeft);
            this.Controls.Add(mgnRight);
            this.Controls.Add(mgnTop);
            this.Controls.Add(mgnBottom);

            // Each strip is moved behind the form's other controls, and mgnBottom, sent last, ends
            // up rearmost.
            mgnLeft.SendToBack();
            mgnRight.SendToBack();
            mgnTop.SendToBack();
            mgnBottom.SendToBack();

            // The designer sizes assume a 284 by 264 client area, so the strip lengths are matched
            // to the actual client size here.
            mgnLeft.Height = this.ClientSize.Height;
            mgnRight.Height = this.ClientSize.Height;
            mgnTop.Width = this.ClientSize.Width;
            mgnBottom.Width = this.ClientSize.Width;

            // This is set before the replayed event, because OnCompositionChanged ignores calls
            // until the flag is true.
            m_fLoaded = true;

            // call this so the rendering thinks the composition has been modified
            // do this so that the rendering behaves as it would on a compositionchanged event
            this.OnCompositionChanged(this, new DwmEventArgs(DwmEvent.CompositionChanged));

            this.RefreshMargins();
            // End of strange code
        }

        protected void RefreshMargins()
        {
            DwmMargins m = Dwm.Glass[this].Margins;
            // With whole-window glass, the left strip spans the full width and, anchored right as
            // well, stretches with the form, while the other strips collapse to zero.
            if (m.IsEntireWindow) {
                mgnLeft.Anchor |= AnchorStyles.Right;
                mgnLeft.Width = this.ClientSize.Width;
                mgnRight.Width = 0;
                mgnTop.Height = 0;
                mgnBottom.Height = 0;
            } else {
                // The right anchor is removed again so the left strip keeps the margin width
                // instead of stretching.
                mgnLeft.Anchor &= ~AnchorStyles.Right;
                mgnLeft.Width = m.LeftWidth;
                mgnRight.Width = m.RightWidth;
                mgnTop.Height = m.TopHeight;
                mgnBottom.Height = m.BottomHeight;
                // The right and bottom strips are moved to sit against their edges, so with a
                // client width of 284 and a RightWidth of 10, mgnRight starts at x 274.
                mgnRight.Location = new Point(this.ClientRectangle.Width - mgnRight.Width, 0);
                mgnBottom.Location = new Point(0, this.ClientRectangle.Height - mgnBottom.Height);
            }
        }

        protected void OnMarginsChanged(Object sender, DwmEventArgs e)
        {
            RefreshMargins();
        }

        protected void OnCompositionChanged(Object sender, DwmEventArgs e)
        {
            // Before OnLoad the strips are not yet on the form, so events that arrive earlier are
            // ignored.
            if (m_fLoaded) {
                mgnLeft.OnCompositionChanged(sender, e);
                mgnRight.OnCompositionChanged(sender, e);
                mgnTop.OnCompositionChanged(sender, e);
                mgnBottom.OnCompositionChanged(sender, e);
                // only set margins while glass is enabled
                if (Dwm.Glass[this].Enabled) {
                    // Whole-window glass is applied again as it was. Other glass margins are taken
                    // from the strip sizes, so a left strip 8 pixels wide gives a left margin of 8.
                    Dwm.Glass[this].Margins = Dwm.Glass[this].Margins.IsEntireWindow ? DwmMargins.EntireWindow
                        : new DwmMargins(mgnLeft.Width, mgnRight.Width, mgnTop.Height, mgnBottom.Height);
                }
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Activation goes to each strip, and OnDeactivate passes deactivation through the same
            // method.
            mgnLeft.OnParentActivateChanged(this, e);
            mgnRight.OnParentActivateChanged(this, e);
            mgnTop.OnParentActivateChanged(this, e);
            mgnBottom.OnParentActivateChanged(this, e);

        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            mgnLeft.OnParentActivateChanged(this, e);
            mgnRight.OnParentActivateChanged(this, e);
            mgnTop.OnParentActivateChanged(this, e);
            mgnBottom.OnParentActivateChanged(this, e);
        }

        /// <summary>
        /// Set once in OnLoad, and it gates OnCompositionChanged.
        /// </summary>
        private Boolean m_fLoaded;
        private MarginControl mgnLeft;
        private MarginControl mgnRight;
        private MarginControl mgnTop;
        private MarginControl mgnBottom;
        private System.ComponentModel.IContainer components;
    }
}
