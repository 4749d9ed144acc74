using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using GlassLib.Internal;

namespace GlassLib.Controls
{
	/// <summary>
	/// Draws glowing theme text. Can not (!) be used on Windows Vista with visual styles disabled.
	/// </summary>
	public class GlassLabel : Label
	{
		/// <summary>
		/// Creates a new instance of the GlassLabel class.
		/// </summary>
		public GlassLabel()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		int glowSize;

		/// <summary>
		/// Gets or sets the glow size (i.e. the glow's radius).
		/// </summary>
		public int GlowSize {
			get { return glowSize; }
			set {
				glowSize = value;
				// Repaints so the new glow radius takes effect at once.
				Invalidate();
			} // set
		} // GlowSize property

		/// <summary>
		/// Paints the control.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaint(PaintEventArgs e)
		{
			IntPtr hdc = e.Graphics.GetHdc();

			try {
				DwmRect boundingRectangle = ClientRectangle;

				Color c = ForeColor;
				DttOpts attributes = new DttOpts();
				// The API reads dwSize to know the structure's layout, so it must be set before
				// the call.
				attributes.dwSize = Marshal.SizeOf(attributes);
				// Packs ForeColor into 0xAABBGGRR order, with red in the low byte: opaque red
				// (A=255, R=255) gives 0xFF0000FF.
				attributes.crText = (uint)(c.A << 24 | c.B << 16 | c.G << 8 | c.R);
				attributes.iGlowSize = glowSize;
				attributes.fApplyOverlay = true;
				attributes.dwFlags = DttFlags.DTT_TEXTCOLOR | DttFlags.DTT_APPLYOVERLAY | DttFlags.DTT_GLOWSIZE;

				// Do not use DTT_COMPOSITED - when unset, cleartype is automatically used.
				// Unset, it could look better but the CPU usage is much higher.
				if (glowSize > 0) attributes.dwFlags |= DttFlags.DTT_COMPOSITED;

				NativeMethods.DrawThemeTextEx(UxTheme.g_hTheme,
					hdc, -1, -1, Text, Text.Length,
					0, ref boundingRectangle, ref attributes);
			} catch {
			} // catch

			// Sits after the try so the handle from GetHdc is always released, since the catch
			// swallows any drawing exception; the Graphics cannot be used until it is.
			e.Graphics.ReleaseHdc(hdc);
		} // OnPaint

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			} // if
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
