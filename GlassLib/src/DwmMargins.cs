/*
 * Holds four per-side glass margins, which the constructor takes in the order left, right, top,
 * bottom. The value -1 on every side marks the whole window, and all zeros means no glass.
 * Equality compares all four fields, and the == and != operators go through Equals. IsEntireWindow
 * works by replacing the whole struct through assignment to this.
 */
using System;
using System.Globalization;

namespace GlassLib
{
    public struct DwmMargins
    {
        //member variables
        private Int32 m_iLeftWidth;
        private Int32 m_iRightWidth;
        private Int32 m_iTopHeight;
        private Int32 m_iBottomHeight;

        /// <summary>
        /// A predefined switch that indicates an entire window
        /// </summary>
        public static DwmMargins EntireWindow
        {
            // All four sides are -1, which is the value IsEntireWindow compares against.
            get { return new DwmMargins(-1); }
        }

        /// <summary>
        /// Predefined empty values
        /// </summary>
        public static DwmMargins None
        {
            // The default struct, with all four sides 0.
            get { return new DwmMargins(); }
        }

        public Int32 LeftWidth
        {
            get { return m_iLeftWidth; }
            set { m_iLeftWidth = value; }
        }
        public Int32 RightWidth
        {
            get { return m_iRightWidth; }
            set { m_iRightWidth = value; }
        }
        public Int32 TopHeight
        {
            get { return m_iTopHeight; }
            set { m_iTopHeight = value; }
        }
        public Int32 BottomHeight
        {
            get { return m_iBottomHeight; }
            set { m_iBottomHeight = value; }
        }

        /// <summary>
        /// Should the window completely be glass?
        /// </summary>
        public Boolean IsEntireWindow
        {
            // True only when all four sides are -1. A single -1 side does not count. Setting false
            // turns whole-window glass off, to no glass; other margins stay as they are.
            get { return Equals(EntireWindow); }
            // For example, {-1,-1,-1,-1} set false becomes {0,0,0,0}, {5,5,20,0} set false stays
            // unchanged, and any value set true becomes all -1.
            set { this = value ? EntireWindow : (IsEntireWindow ? None : this); }
        }

        //constructor
        public DwmMargins(Int32 global)
        {
            // The same value goes to every side, so DwmMargins(-1) is exactly EntireWindow.
            m_iLeftWidth = global;
            m_iRightWidth = global;
            m_iTopHeight = global;
            m_iBottomHeight = global;
        }

        //constructor
        public DwmMargins( Int32 leftWidth, Int32 rightWidth, Int32 topHeight, Int32 bottomHeight)
        {
            m_iLeftWidth = leftWidth;
            m_iRightWidth = rightWidth;
            m_iTopHeight = topHeight;
            m_iBottomHeight = bottomHeight;
        }

        //compare
        public override Boolean Equals(Object obj)
        {
            // The exact type test makes a boxed value of any other type unequal, even one with
            // matching numbers; null is unequal as well.
            if (       (obj == null) 
                    || (obj.GetType() != typeof(DwmMargins)) )
                return false;

            DwmMargins item = (DwmMargins)obj;
            // Every side must match exactly, and no tolerance is applied.
            return ( (item.m_iTopHeight == m_iTopHeight) 
                    && (item.m_iLeftWidth == m_iLeftWidth) 
                    && (item.m_iBottomHeight == m_iBottomHeight) 
                    && (item.m_iRightWidth == m_iRightWidth) );
        }

        //compare
        public override Int32 GetHashCode()
        {
 	        return base.GetHashCode();
        }

        //compare
        public static Boolean operator ==(DwmMargins objOne, DwmMargins objTwo)
        {
            // Both operators call Equals(Object), so they follow its rules.
            return objOne.Equals(objTwo);
        }

        //compare
        public static Boolean operator !=(DwmMargins objOne, DwmMargins objTwo)
        {
            return !objOne.Equals(objTwo);
        }

        //conversion
        public override String ToString()
        {
            // The printed order (left, top, right, bottom) differs from the constructor order. For
            // example, new DwmMargins(1,2,3,4) prints {Left = 1, Top = 3, Right = 2, Bottom = 4}.
            // The invariant culture keeps the text the same under every locale.
            return string.Format(CultureInfo.InvariantCulture,
                "{{Left = {0}, Top = {1}, Right = {2}, Bottom = {3}}}",
                m_iLeftWidth, m_iTopHeight, m_iRightWidth, m_iBottomHeight);
        }
    }
};
