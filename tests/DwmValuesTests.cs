/*
 * Checks GlassLib's DwmMargins, DwmRect and DwmSize value types with xUnit facts, each building
 * its own values from constructors or from System.Drawing rectangles and sizes and comparing the
 * results. The tests share no state, except that the text test switches the current thread's
 * culture and restores it in a finally block, so a failing assert cannot leave later tests on the
 * wrong culture.
 */
using System.Drawing;
using System.Globalization;
using System.Threading;
using GlassLib;
using Xunit;

namespace Tests
{
    // DwmMargins, DwmRect and DwmSize as their comments state.
    public class DwmValuesTests
    {
        [Fact]
        public void MarginsAreEntireWindowOnlyWithAllFourSidesMinusOne()
        {
            Assert.True(DwmMargins.EntireWindow.IsEntireWindow);
            Assert.False(new DwmMargins(-1, -1, -1, 0).IsEntireWindow);
            // Setting the flag to true overwrites the given sides with EntireWindow. Setting it
            // back to false leaves None rather than the old sides, while false on margins that
            // were never entire-window keeps them as they are.
            DwmMargins m = new DwmMargins(1, 2, 3, 4) { IsEntireWindow = true };
            Assert.Equal(DwmMargins.EntireWindow, m);
            m.IsEntireWindow = false;
            Assert.Equal(DwmMargins.None, m);
            m = new DwmMargins(1, 2, 3, 4) { IsEntireWindow = false };
            Assert.Equal(new DwmMargins(1, 2, 3, 4), m);
        }

        [Fact]
        public void EqualsTakesOnlyItsOwnTypeWhileOperatorsConvert()
        {
            DwmRect r = new Rectangle(1, 2, 3, 4);
            // Equals is given a boxed Rectangle, not a DwmRect, and returns false even though the
            // numbers match; == is given the converted value and compares by value.
            Assert.False(r.Equals(new Rectangle(1, 2, 3, 4)));
            Assert.True(r == (DwmRect)new Rectangle(1, 2, 3, 4));
            DwmSize s = new Size(5, 6);
            Assert.False(s.Equals(new Size(5, 6)));
            Assert.True(s == (DwmSize)new Size(5, 6));
            Assert.False(new DwmMargins(1).Equals(null));
            Assert.True(new DwmMargins(1, 2, 3, 4) != new DwmMargins(1, 2, 4, 3));
        }

        [Fact]
        public void RectXAndYMoveTheFarEdgeWhileLeftAndWidthDoNot()
        {
            DwmRect r = Rectangle.FromLTRB(10, 20, 50, 60);
            // X and Y shift the whole rectangle and keep its 40 by 40 size, so LTRB(10, 20, 50,
            // 60) becomes LTRB(30, 0, 70, 40).
            r.X = 30;
            r.Y = 0;
            Assert.Equal(Rectangle.FromLTRB(30, 0, 70, 40), (Rectangle)r);
            // Left and Top move only the near edges, so right and bottom stay at 70 and 40 and the
            // size shrinks to 30 by 30.
            r.Left = 40;
            r.Top = 10;
            Assert.Equal(Rectangle.FromLTRB(40, 10, 70, 40), (Rectangle)r);
            // Width and Height move the far edges from the fixed left and top: 40 + 5 = 45 and 10
            // + 6 = 16.
            r.Width = 5;
            r.Height = 6;
            Assert.Equal(Rectangle.FromLTRB(40, 10, 45, 16), (Rectangle)r);
        }

        [Fact]
        public void RectContainsIsHalfOpen()
        {
            DwmRect r = new Rectangle(0, 0, 10, 10);
            // Right and bottom are exclusive: in a 10-wide rectangle at 0, x 9 is inside and x 10
            // is not.
            Assert.True(r.Contains(0, 9));
            Assert.False(r.Contains(10, 0));
            Assert.False(r.Contains(0, 10));
            Assert.False(r.Contains(-1, 0));
        }

        [Fact]
        public void ConversionsRoundTrip()
        {
            Rectangle rect = new Rectangle(-3, 4, 5, 6);
            Assert.Equal(rect, DwmRect.ToRectangle(DwmRect.FromRectangle(rect)));
            Size size = new Size(-7, 8);
            Assert.Equal(size, DwmSize.ToSize(DwmSize.FromSize(size)));
        }

        [Fact]
        public void TextIsInvariantAndInTheGivenOrder()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // A culture other than the invariant one is set so that any culture-dependent number
            // formatting would show in the strings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
            try
            {
                // The constructor takes left, right, top, bottom, but the text lists Left, Top,
                // Right, Bottom, so (1, 2, 3, -4) prints Top = 3 and Right = 2.
                Assert.Equal("{Left = 1, Top = 3, Right = 2, Bottom = -4}", new DwmMargins(1, 2, 3, -4).ToString());
                // Width and Height come from the edges as given, with negative ones kept: 50 - 10
                // = 40 and 15 - 20 = -5.
                Assert.Equal("{X = 10, Y = 20, Width = 40, Height = -5}", ((DwmRect)Rectangle.FromLTRB(10, 20, 50, 15)).ToString());
                Assert.Equal("{Width = -1, Height = 2}", ((DwmSize)new Size(-1, 2)).ToString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
