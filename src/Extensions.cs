/*
 * Extension helpers for CoordRect that reorder corners so Top is at least Bottom and Right at
 * least Left, test for emptiness, merge two rectangles and grow one on every side.
 */
using PCB;
using System;
using System.Linq;

namespace ActiveRoute
{
    static class Extensions
    {
        static CoordRect EMPTY_COORD_RECT = new CoordRect { Left = 0, Right = 0, Top = 0, Bottom = 0 };

        /// <summary>
        /// Swaps values in place, so Top 0 and Bottom 5 become Top 5 and Bottom 0, then returns the
        /// same rectangle.
        /// </summary>
        public static CoordRect CorrectPoints(this CoordRect cr)
        {
            if (cr.Top < cr.Bottom)
            {
                var tmp = cr.Top;
                cr.Top = cr.Bottom;
                cr.Bottom = tmp;
            }
            if (cr.Right < cr.Left)
            {
                var tmp = cr.Right;
                cr.Right = cr.Left;
                cr.Left = tmp;
            }
            return cr;
        }
        public static bool IsEmpty(this CoordRect cr)
        {
            // A rectangle is empty when either its x or its y extent is zero or negative.
            return (cr.Hx <= cr.Lx) || (cr.Hy <= cr.Ly);
        }
        // Summary:
        //     Adds the specified rectangle to this Rectangle structure
        public static void Union(this CoordRect A, CoordRect B)
        {
            if (IsEmpty(B)) return;
            // An empty target takes B's corners as they are; otherwise the result spans both
            // rectangles.
            if (IsEmpty(A))
            {
                A.Left = B.Left;
                A.Bottom = B.Bottom;
                A.Right = B.Right;
                A.Top = B.Top;
            }
            else
            {
                A.Left = Math.Min(A.Left, B.Left);
                A.Bottom = Math.Min(A.Bottom, B.Bottom);
                A.Right = Math.Max(A.Right, B.Right);
                A.Top = Math.Max(A.Top, B.Top);
            }
        }

        public static CoordRect Inflate(this CoordRect cr, int delta)
        {
            // With Left 10, Right 20 and delta 3, the sides move to 7 and 23; a negative delta
            // shrinks the rectangle.
            cr.Left -= delta;
            cr.Bottom -= delta;
            cr.Right += delta;
            cr.Top += delta;
            cr.CorrectPoints();
            return cr;
        }
    }
}
