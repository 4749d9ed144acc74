/*
 * Declares the dwmapi and uxtheme entry points the library calls, with the DrawThemeTextEx option
 * structure and its flags. FormGlass uses DwmIsCompositionEnabled and
 * DwmExtendFrameIntoClientArea, and UxTheme opens the WINDOW theme and reads border colours
 * through GetThemeColor.
 */
using System;
using System.Runtime.InteropServices;

namespace GlassLib.Internal
{
    internal static class NativeMethods
    {
        /// <summary>
        /// WM_NCHITTEST's answer that passes the hit on to the window beneath.
        /// </summary>
        internal static readonly IntPtr HTTRANSPARENT = new IntPtr(-1);

        [DllImport("dwmapi.dll")]
        internal static extern Int32 DwmIsCompositionEnabled(out Boolean pfEnabled);

        /// <summary>
        /// The margins go by ref because the API takes a pointer to a MARGINS structure, so
        /// DwmMargins has to keep that layout.
        /// </summary>
        [DllImport("dwmapi.dll")]
        internal static extern Int32 DwmExtendFrameIntoClientArea(IntPtr hWnd, ref DwmMargins pMarInset);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenThemeData(IntPtr hwnd, String pszClassList);

        [DllImport("uxtheme.dll")]
        internal static extern Int32 GetThemeColor(IntPtr hTheme, Int32 iPartId, Int32 iStateId, Int32 iPropId, out Int32 pColor);

        /// <summary>
        /// pRect and pOptions go by ref as pointers to RECT and DTTOPTS, so DwmRect and DttOpts
        /// have to keep those layouts.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        internal static extern Int32 DrawThemeTextEx(IntPtr hTheme, IntPtr hdc, Int32 iPartId, Int32 iStateId, String text, Int32 cchText, Int32 dwTextFlags, ref DwmRect pRect, ref DttOpts pOptions);
    }

    /// <summary>
    /// Each flag tells DrawThemeTextEx to read one DttOpts field. They combine, e.g. DTT_TEXTCOLOR
    /// | DTT_GLOWSIZE gives 0x801.
    /// </summary>
    [Flags]
    internal enum DttFlags : uint
    {
        DTT_TEXTCOLOR = 0x1,
        DTT_APPLYOVERLAY = 0x400,
        DTT_GLOWSIZE = 0x800,
        DTT_COMPOSITED = 0x2000
    }

    /// <summary>
    /// DTTOPTS, in its Windows layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DttOpts
    {
        /// <summary>
        /// Has to hold the structure's marshalled size before the call.
        /// </summary>
        public Int32 dwSize;
        public DttFlags dwFlags;
        public UInt32 crText;
        public UInt32 crBorder;
        public UInt32 crShadow;
        public Int32 iTextShadowType;
        public Int32 ptShadowOffsetX;
        public Int32 ptShadowOffsetY;
        public Int32 iBorderSize;
        public Int32 iFontPropId;
        public Int32 iColorPropId;
        public Int32 iStateId;
        /// <summary>
        /// A Boolean field marshals as a 4-byte BOOL by default, which keeps the later fields where
        /// Windows expects them.
        /// </summary>
        public Boolean fApplyOverlay;
        public Int32 iGlowSize;
        public IntPtr pfnDrawTextCallback;
        public IntPtr lParam;
    }
}
