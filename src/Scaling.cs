/*
 * Converts between 96-DPI units and pixels at a control's actual DPI, and tests whether a control
 * lies outside its screen's working area. Each conversion creates a Graphics from the control,
 * disposes it afterwards, and truncates results to whole pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop
{
    class Scaling
    {
        /// <summary>
        /// Uses the working area of the screen under the control's top-left corner. The control
        /// counts as offscreen if its right or bottom edge passes that area, or if its corner is
        /// more than 50 px left of or above the origin.
        /// </summary>
        public static bool IsOffscreen(Control control)
        {
            var workingAreaRectangle = Screen.GetWorkingArea(control.Location);
            return control.Location.Y + control.Size.Height > workingAreaRectangle.Bottom ||
                   control.Location.X + control.Size.Width > workingAreaRectangle.Right ||
                   control.Location.X < -50 ||
                   control.Location.Y < -50;
        }

        public static int Dp2Px(float dp, Graphics g)
        {
            // e.g. 10 dp at 144 DPI gives 15 px; at 120 DPI it gives 12.5, truncated to 12.
            return (int)((g.DpiX / 96) * dp);
        }
        /// <summary>
        /// The Size, Point and Padding overloads scale both axes by the horizontal DPI.
        /// </summary>
        public static Size Dp2Px(Size input, Control control)
        {
            var output = new Size();
            using (Graphics g = control.CreateGraphics())
            {
                output.Width = Dp2Px(input.Width, g);
                output.Height = Dp2Px(input.Height, g);
            }
            return output;
        }
        public static Point Dp2Px(Point input, Control control)
        {
            var output = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                output.X = Dp2Px(input.X, g);
                output.Y = Dp2Px(input.Y, g);
            }
            return output;
        }
        public static Padding Dp2Px(Padding input, Control control)
        {
            var output = new Padding();
            using (Graphics g = control.CreateGraphics())
            {
                output.Left = Dp2Px(input.Left, g);
                output.Right = Dp2Px(input.Right, g);
                output.Top = Dp2Px(input.Top, g);
                output.Bottom = Dp2Px(input.Bottom, g);
            }
            return output;
        }
        public static Size Px2Dp(Size input, Control control)
        {
            var output = new Size();
            using (Graphics g = control.CreateGraphics())
            {
                // Unlike Dp2Px, this uses separate X and Y DPI: 300 px at 144 DPI gives 200.
                output.Width = (int)((96 / g.DpiX) * input.Width);
                output.Height = (int)((96 / g.DpiY) * input.Height);
            }
            return output;
        }
        public static Point Px2Dp(Point input, Control control)
        {
            var output = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                output.X = (int)((96 / g.DpiX) * input.X);
                output.Y = (int)((96 / g.DpiY) * input.Y);
            }
            return output;
        }

        // CEF Screenshots get scaled at 48 DPI
        public static Point Cef2Px(Point input, Control control)
        {
            var output = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                // The factor rises in half steps per 48 DPI: 96 and 120 DPI give 1, 144 gives 1.5,
                // 192 gives 2.
                output.X = (int)((Math.Floor(g.DpiX/48.0) * 0.5) * input.X);
                output.Y = (int)((Math.Floor(g.DpiY/48.0) * 0.5) * input.Y);
            }
            return output;
        }
    }
}
