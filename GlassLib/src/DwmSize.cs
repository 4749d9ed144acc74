/*
 * A width and height pair with value equality and implicit conversions to and from
 * System.Drawing.Size. FromSize and ToSize are named forms of those conversions, and ToString
 * formats using the invariant culture.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace GlassLib
{
    public struct DwmSize
    {
        //member variables
        private Int32 m_iWidth;
        private Int32 m_iHeight;

        public Int32 Width
        {
            get { return m_iWidth; }
            set { m_iWidth = value; }
        }

        public Int32 Height
        {
            get { return m_iHeight; }
            set { m_iHeight = value; }
        }

        //compare
        public override Boolean Equals(Object obj)
        {
            // A boxed System.Drawing.Size fails this type test, so comparing a DwmSize with an
            // equal Size through Equals returns false.
            if (       (obj == null)
                    || (obj.GetType() != typeof(DwmSize)) )
                return false;

            DwmSize item = (DwmSize)obj;
            // Both dimensions must match exactly.
            return ( (item.m_iWidth == m_iWidth) && (item.m_iHeight == m_iHeight) );
        }

        //compare
        public override Int32 GetHashCode()
        {
 	        return base.GetHashCode();
        }

        //compare
        public static Boolean operator ==(DwmSize objOne, DwmSize objTwo)
        {
            return objOne.Equals(objTwo);
        }

        //compare
        public static Boolean operator !=(DwmSize objOne, DwmSize objTwo)
        {
            return !objOne.Equals(objTwo);
        }

        //conversion
        public static implicit operator Size(DwmSize value)
        {
            // Values copy across unchanged, negatives included, since nothing checks their range.
            return new Size(){Width = value.m_iWidth, Height = value.m_iHeight };
        }

        //conversion
        public static implicit operator DwmSize(Size value)
        {
            return new DwmSize(){ m_iWidth = value.Width, m_iHeight = value.Height};
        }

        //conversion
        public static DwmSize FromSize(Size value)
        {
            // The implicit operator below performs the conversion; ToSize uses the one above.
            return value;
        }

        //conversion
        public static Size ToSize(DwmSize value)
        {
            return value;
        }

        //conversion
        public override String ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{{Width = {0}, Height = {1}}}",
                m_iWidth, m_iHeight);
        }
    }
}
