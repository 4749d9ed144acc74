/*
 * Stores a rectangle by its edges (left, top, right, bottom) and derives X, Y, Width and Height
 * from them. Setting X or Y shifts the opposite edge by the same amount, so the size is kept.
 * Setting Width or Height moves only the right or bottom edge. Implicit conversions to and from
 * System.Drawing.Rectangle make the two types interchangeable, and FromRectangle and ToRectangle
 * are named forms of those conversions.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace GlassLib
{
    public struct DwmRect
    {
        //member variables
        private Int32 m_iLeft;
        private Int32 m_iTop;
        private Int32 m_iRight;
        private Int32 m_iBottom;

        public Int32 Left
        {
            get { return m_iLeft; }
            set { m_iLeft = value; }
        }
        public Int32 Top
        {
            get { return m_iTop; }
            set { m_iTop = value; }
        }
        public Int32 Right
        {
            get { return m_iRight; }
            set { m_iRight = value; }
        }
        public Int32 Bottom
        {
            get { return m_iBottom; }
            set { m_iBottom = value; }
        }

        public Int32 X
        {
            get { return m_iLeft; }
            set
            {
                // For example, with Left 10 and Right 30, setting X to 15 gives a difference of 5,
                // so Left becomes 15 and Right 35, and Width stays 20. Y works the same way on Top
                // and Bottom.
                Int32 difference = value - m_iLeft;
                m_iLeft = value;
                m_iRight += difference;
            }
        }

        public Int32 Y
        {
            get { return m_iTop; }
            set
            {
                Int32 difference = value - m_iTop;
                m_iTop = value;
                m_iBottom += difference;
            }
        }

        public Int32 Width
        {
            // Nothing keeps Right at or above Left, so Width is negative whenever Right < Left.
            get { return m_iRight - m_iLeft; }
            // Left is held fixed, so Width 20 with Left 10 sets Right to 30. Height likewise moves
            // only Bottom.
            set { m_iRight = m_iLeft + value; }
        }
        public Int32 Height
        {
            get { return m_iBottom - m_iTop; }
            set { m_iBottom = m_iTop + value; }
        }

        //test the point coordinates
        public Boolean Contains(Int32 x, Int32 y)
        {
            // Left + Width equals Right, so the test is half-open. With Left 10 and Right 30, x =
            // 10 is inside and x = 30 is outside.
            return (Left <= x) && (x < Left + Width) && (Top <= y) && (y < Top + Height);
        }

        //compare
        public override Boolean Equals(Object obj)
        {
            if (       (obj == null)
                    || (obj.GetType() != typeof(DwmRect)) )
                return false;

            DwmRect item = (DwmRect)obj;
            // All four edges must match; for equal edges this is the same as matching position and
            // size.
            return ( (item.m_iTop == m_iTop) 
                    && (item.m_iLeft == m_iLeft) 
                    && (item.m_iBottom == m_iBottom) 
                    && (item.m_iRight == m_iRight) );
        }

        //compare
        public override Int32 GetHashCode()
        {
 	        return base.GetHashCode();
        }

        //compare
        public static Boolean operator ==(DwmRect objOne, DwmRect objTwo)
        {
            return objOne.Equals(objTwo);
        }

        //compare
        public static Boolean operator !=(DwmRect objOne, DwmRect objTwo)
        {
            return !objOne.Equals(objTwo);
        }

        //conversion
        public static implicit operator Rectangle(DwmRect value)
        {
            // FromLTRB derives Rectangle's width and height from the four edges.
            return Rectangle.FromLTRB(value.m_iLeft, value.m_iTop, value.m_iRight, value.m_iBottom);
        }

        //conversion
        public static implicit operator DwmRect(Rectangle value)
        {
            // Rectangle.Right and Bottom are X + Width and Y + Height, so the edges copy straight
            // across.
            return new DwmRect(){
                m_iLeft = value.Left,
                m_iTop = value.Top,
                m_iRight = value.Right,
                m_iBottom = value.Bottom};
        }

        //conversion
        public static DwmRect FromRectangle(Rectangle value)
        {
            // The implicit operator above performs the conversion.
            return value;
        }

        //conversion
        public static Rectangle ToRectangle(DwmRect value)
        {
            return value;
        }

        //conversion
        public override String ToString()
        {
            // Prints position and derived size rather than the stored right and bottom. For
            // example, Left 10, Top 5, Right 30, Bottom 25 prints {X = 10, Y = 5, Width = 20,
            // Height = 20}.
            return string.Format(CultureInfo.InvariantCulture,
                "{{X = {0}, Y = {1}, Width = {2}, Height = {3}}}",
                m_iLeft, m_iTop, Width, Height );
        }
    }
}
