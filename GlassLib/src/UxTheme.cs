/*
 * Opens the visual style's WINDOW theme once, at type initialization, and reads the left frame's
 * border colour for the active and inactive states into static colours and brushes.
 */
using System;
using System.Drawing;

using GlassLib.Internal;

namespace GlassLib
{
    /// <summary>
    /// The visual style's window theme and its border colours. A colour the theme does not give
    /// has alpha 0.
    /// </summary>
    public static class UxTheme
    {
        private const Int32 WP_FRAMELEFT = 7;
        private const Int32 FS_ACTIVE = 1;
        private const Int32 FS_INACTIVE = 2;
        private const Int32 TMT_BORDERCOLOR = 3801;

        /// <summary>
        /// Static initializers run in textual order, so the theme handle is open before GetColor
        /// reads it below.
        /// </summary>
        public static readonly IntPtr g_hTheme = NativeMethods.OpenThemeData(IntPtr.Zero, "WINDOW");
        public static readonly Color m_crBorderActive = GetColor(FS_ACTIVE);
        public static readonly Color m_crBorderInactive = GetColor(FS_INACTIVE);
        public static readonly SolidBrush m_sbBorderActive = new SolidBrush(m_crBorderActive);
        public static readonly SolidBrush m_sbBorderInactive = new SolidBrush(m_crBorderInactive);

        private static Color GetColor(Int32 iStateId)
        {
            Int32 cr;
            // A missing theme or a nonzero HRESULT gives FromArgb(0). Otherwise cr 0x00336699
            // becomes red 0x99, green 0x66 and blue 0x33 at full alpha.
            if (g_hTheme == IntPtr.Zero || NativeMethods.GetThemeColor(g_hTheme, WP_FRAMELEFT, iStateId, TMT_BORDERCOLOR, out cr) != 0)
                return Color.FromArgb(0);
            // COLORREF is 0x00BBGGRR.
            return Color.FromArgb(cr & 0xFF, (cr >> 8) & 0xFF, (cr >> 16) & 0xFF);
        }
    }
}
