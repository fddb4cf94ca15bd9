/*
 * Tests the window frame of CustomForm: caption buttons paint the background of their state, the
 * title bar drags the window and asks for the system menu on a right-button release, and the
 * caption buttons paint hover and press colours and act on clicks. Scaling is checked for
 * converting device-independent sizes and for spotting windows left off screen. TestForm reaches
 * the frame's protected parts: it feeds synthetic mouse events, records which menu the frame asks
 * for and reads MaximizedBounds.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Desktop.Tests
{
    public class FrameTests
    {
        class TestForm : CustomForm
        {
            public Menus? Menu;

            public Rectangle Maximized
            {
                get { return MaximizedBounds; }
            }

            /// <summary>
            /// Records the requested menu and returns null, so no menu is actually shown during the
            /// test.
            /// </summary>
            protected override ContextMenu CreateMenu(Menus menu)
            {
                Menu = menu;
                return null;
            }

            public void Press(MouseButtons button, int x, int y)
            {
                // Calls the protected handlers directly, so no real pointer or message loop is
                // needed; a click count of 1 marks a press or release and 0 a move.
                OnMouseDown(new MouseEventArgs(button, 1, x, y, 0));
            }

            public void MoveTo(int x, int y)
            {
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            }

            public void Release(MouseButtons button, int x, int y)
            {
                OnMouseUp(new MouseEventArgs(button, 1, x, y, 0));
            }

            public void Click(int x, int y)
            {
                Press(MouseButtons.Left, x, y);
                Release(MouseButtons.Left, x, y);
            }
        }

        [Fact]
        public void CaptionButtonsPaintTheirStatesColour()
        {
            // A new bitmap is fully transparent, so drawing it leaves the background colour at the
            // corner pixel read below.
            var image = new Bitmap(4, 4);
            var style = new FormButtonStyle
            {
                Image1X = image,
                Image2X = image,
                NormalState = new State { Background = Color.Red },
                HoverState = new State { Background = Color.Green },
                ActiveState = new State { Background = Color.Blue },
                DisabledForegroundState = new State { Background = Color.Gray },
                DisabledBackgroundState = new State { Background = Color.Yellow },
            };
            // Enabled and active buttons take their state's own colour, Expanded paints like
            // Pressed even when inactive, a disabled button takes DisabledForegroundState, and an
            // enabled Normal button in an inactive window takes DisabledBackgroundState.
            var cases = new[]
            {
                new { State = CaptionButtonState.Normal, Enabled = true, Active = true, Colour = Color.Red },
                new { State = CaptionButtonState.Over, Enabled = true, Active = true, Colour = Color.Green },
                new { State = CaptionButtonState.Pressed, Enabled = true, Active = true, Colour = Color.Blue },
                new { State = CaptionButtonState.Expanded, Enabled = true, Active = false, Colour = Color.Blue },
                new { State = CaptionButtonState.Over, Enabled = false, Active = true, Colour = Color.Gray },
                new { State = CaptionButtonState.Normal, Enabled = true, Active = false, Colour = Color.Yellow },
            };
            foreach (var c in cases)
            {
                using (var bitmap = new Bitmap(20, 20))
                using (var g = Graphics.FromImage(bitmap))
                {
                    var button = new CaptionButton { Appearance = style, Bounds = new Rectangle(0, 0, 20, 20), State = c.State, Enabled = c.Enabled };
                    button.DrawButton(System.IntPtr.Zero, g, null, false, c.Active);
                    Assert.Equal(c.Colour.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                }
            }
        }

        static int Pixel(Control control, int x, int y)
        {
            using (var bitmap = new Bitmap(control.Width, control.Height))
            {
                // Renders the control into a bitmap of its size and returns one pixel as ARGB, so
                // colours compare as integers.
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
                return bitmap.GetPixel(x, y).ToArgb();
            }
        }

        [Fact]
        public void TheTitleBarsButtonsAndStripWork()
        {
            Ui.Run(() =>
            {
                // The manual start position keeps the window at (100, 100), which the drag check
                // below depends on.
                var form = new TestForm { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), Size = new Size(400, 300) };
                form.Show();
                int top = form.Padding.Top;
                Assert.True(top > 0);
                // Points on the close, maximize and minimize buttons: 10 px in from the right edge
                // of the client area, then steps of 46 px to the left.
                var close = form.ClientSize.Width - 10;
                var maximize = close - 46;
                var minimize = maximize - 46;

                // Dragging the title bar from (100, 10) to (150, 40) moves the window by (50, 30),
                // from (100, 100) to (150, 130).
                form.Press(MouseButtons.Left, 100, 10);
                form.MoveTo(150, 40);
                form.Release(MouseButtons.Left, 150, 40);
                Assert.Equal(new Point(150, 130), form.Location);

                // A right-button release in the title bar asks for the system menu, which TestForm
                // records.
                form.Release(MouseButtons.Right, 100, 10);
                Assert.Equal(CustomForm.Menus.System, form.Menu);

                // The pointer's and the press's states are painted.
                form.MoveTo(maximize, 10);
                Assert.Equal(Color.FromArgb(0xE5, 0xE5, 0xE5).ToArgb(), Pixel(form, maximize, 10));
                // Not activated here: the inactive colours.
                Assert.Equal(CustomForm.ColorBorderInactive.ToArgb(), Pixel(form, minimize, 10));
                form.Press(MouseButtons.Left, close, 10);
                // Pressing the close button paints its pressed colour.
                Assert.Equal(Color.FromArgb(0xF1, 0x70, 0x7A).ToArgb(), Pixel(form, close, 10));
                // Released away from the button: no click.
                form.Release(MouseButtons.Left, close, top + 10);
                Assert.False(form.IsDisposed);

                // Without a window manager here the state does not change; the button did its part.
                form.Click(maximize, 10);
                Assert.Equal(Screen.FromControl(form).WorkingArea, form.Maximized);
                form.Click(close, 10);
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void ScalesAndRecoversWindowsLeftOffscreen()
        {
            using (var bitmap = new Bitmap(1, 1))
            {
                bitmap.SetResolution(144, 144);
                using (var g = Graphics.FromImage(bitmap))
                {
                    // 10 dp at 144 DPI is 10 × 144 / 96 = 15 px; at 120 DPI it is 10 × 120 / 96 =
                    // 12.5, which comes out as 12.
                    Assert.Equal(15, Scaling.Dp2Px(10, g));
                }
                bitmap.SetResolution(120, 120);
                using (var g = Graphics.FromImage(bitmap))
                {
                    Assert.Equal(12, Scaling.Dp2Px(10, g));
                }
            }
            using (var session = new Session(signedIn: false))
            {
                Ui.Run(() =>
                {
                    var area = Screen.GetWorkingArea(Point.Empty);
                    // Lying partly outside the working area counts as off screen: 100 px past the
                    // left edge, or the 200 px width running 100 px past the right edge.
                    var window = new MainWindow(null) { StartPosition = FormStartPosition.Manual, Location = new Point(-100, 0), Size = new Size(200, 200) };
                    Assert.True(Scaling.IsOffscreen(window));
                    window.Location = new Point(area.Right - 100, 0);
                    Assert.True(Scaling.IsOffscreen(window));
                    window.Location = new Point(0, 0);
                    Assert.False(Scaling.IsOffscreen(window));

                    // Placed far outside the working area, the window must be back on screen once
                    // it is shown.
                    window.Location = new Point(area.Right + 500, area.Bottom + 500);
                    window.Show();
                    Assert.False(Scaling.IsOffscreen(window));
                });
            }
        }
    }
}
