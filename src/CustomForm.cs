/*
 * A borderless window that draws its own title bar: a strip along the top with the title and the
 * minimize, maximize/restore and close caption buttons (see Frame.cs). The strip is painted through
 * NonClientPaintEventArgs, and mouse events over it go through NonClientMouseEventArgs with the
 * hit-test code under the pointer: they set the buttons' states, click them, drag the window, and
 * a right click shows CreateMenu's menu. The form's padding keeps docked children below the strip.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Desktop.Properties;

namespace Desktop
{
	public class CustomForm : Form
	{
		/// <summary>
		/// Names the menu CreateMenu is asked for. Only System is requested in this class, on a
		/// right-button release over the caption.
		/// </summary>
		public enum Menus
		{
			None,
			System,
		}

		public static readonly Color ColorTitleBar = Color.FromArgb(0xF7, 0xF7, 0xF9);
		public static readonly Color ColorBorderInactive = Color.FromArgb(0xEC, 0xEC, 0xEE);
		public static readonly Color ColorTitleText = Color.FromArgb(0x33, 0x33, 0x33);

		/// <summary>
		/// Given in unscaled units and converted with Scaling.Dp2Px before use; the converted
		/// height is also the strip's height (Padding.Top).
		/// </summary>
		static readonly Size CaptionButtonSize = new Size(46, 32);

		readonly FormStyle _style;
		readonly CaptionButton _minimize;
		readonly CaptionButton _maximize;
		readonly CaptionButton _close;
		readonly CaptionButton[] _buttons;
		readonly FormButtonStyle _maximizeStyle;
		readonly FormButtonStyle _restoreStyle;
		/// <summary>
		/// The button that took the left press. A click counts only if the release lands on this
		/// same button.
		/// </summary>
		CaptionButton _pressed;
		bool _dragging;
		/// <summary>
		/// The pointer's screen position at the press. _dragLocation holds the form's location at
		/// that moment, and each move adds the pointer's travel to it.
		/// </summary>
		Point _dragStart;
		Point _dragLocation;
		/// <summary>
		/// Chooses the strip's colors: the title-bar color when active, the inactive border color
		/// otherwise.
		/// </summary>
		bool _active;

		public CustomForm()
		{
			// With no native border the system draws no caption, so this form paints and hit-tests
			// its own.
			FormBorderStyle = FormBorderStyle.None;
			DoubleBuffered = true;
			_style = new FormStyle { TitlePadding = new Padding(12, 0, 0, 0), TitleFont = SystemFonts.CaptionFont };
			var hover = Color.FromArgb(0xE5, 0xE5, 0xE5);
			var pressed = Color.FromArgb(0xCC, 0xCC, 0xCC);
			_maximizeStyle = NewButtonStyle(Resources.maximize, Resources.maximize_2x, hover, pressed);
			_restoreStyle = NewButtonStyle(Resources.restore, Resources.restore_2x, hover, pressed);
			_minimize = new CaptionButton
			{
				HitTestCode = Win32.NcHitTestResult.HTMINBUTTON,
				Appearance = NewButtonStyle(Resources.minimize, Resources.minimize_2x, hover, pressed),
				OnClick = () => WindowState = FormWindowState.Minimized,
			};
			_maximize = new CaptionButton
			{
				HitTestCode = Win32.NcHitTestResult.HTMAXBUTTON,
				Appearance = _maximizeStyle,
				OnClick = () =>
				{
					// MaximizedBounds is set to the working area of the form's current screen, so
					// a maximized borderless window leaves the taskbar uncovered.
					MaximizedBounds = Screen.FromControl(this).WorkingArea;
					WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
				},
			};
			_close = new CaptionButton
			{
				HitTestCode = Win32.NcHitTestResult.HTCLOSE,
				Appearance = NewButtonStyle(Resources.close, Resources.close_2x, Color.FromArgb(0xE8, 0x11, 0x23), Color.FromArgb(0xF1, 0x70, 0x7A)),
				OnClick = Close,
			};
			// Order matters: LayoutCaptionButtons places them from the right end of the strip in
			// reverse, and HitTest takes the first match.
			_buttons = new[] { _minimize, _maximize, _close };
		}

		static FormButtonStyle NewButtonStyle(Image image1X, Image image2X, Color hover, Color pressed)
		{
			return new FormButtonStyle
			{
				Image1X = image1X,
				Image2X = image2X,
				NormalState = new State { Background = ColorTitleBar },
				HoverState = new State { Background = hover },
				ActiveState = new State { Background = pressed },
				DisabledForegroundState = new State { Background = ColorTitleBar, Alpha = 0.4f },
				DisabledBackgroundState = new State { Background = ColorBorderInactive, Alpha = 0.5f },
			};
		}

		// Menus.System is the title bar's menu; null shows none.
		protected virtual ContextMenu CreateMenu(Menus menu)
		{
			return null;
		}

		Rectangle TitleBounds
		{
			// The strip spans the full client width at the top Padding's height, so it is 0 px
			// tall until OnHandleCreated sets the padding.
			get { return new Rectangle(0, 0, ClientSize.Width, Padding.Top); }
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// The padding's top equals the scaled button height. This reserves the strip above
			// docked children and also gives TitleBounds its height.
			Padding = new Padding(0, Scaling.Dp2Px(CaptionButtonSize, this).Height, 0, 0);
			LayoutCaptionButtons();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// Maximizing and restoring both raise Resize, so the maximize and restore glyphs are
			// swapped here.
			_maximize.Appearance = WindowState == FormWindowState.Maximized ? _restoreStyle : _maximizeStyle;
			// Resize can fire before the handle exists; the layout then waits for OnHandleCreated.
			if (IsHandleCreated)
			{
				LayoutCaptionButtons();
			}
			Invalidate(TitleBounds);
		}

		// The buttons stand at the right end of the strip, close last.
		void LayoutCaptionButtons()
		{
			var size = Scaling.Dp2Px(CaptionButtonSize, this);
			var x = ClientSize.Width;
			// Example at scale 1 with a 500 px client: close lands at x 454, maximize at 408 and
			// minimize at 362, each 46 px wide.
			foreach (var button in Enumerable.Reverse(_buttons))
			{
				x -= size.Width;
				button.Bounds = new Rectangle(new Point(x, 0), size);
			}
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate(TitleBounds);
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			_active = true;
			Invalidate(TitleBounds);
		}

		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
			_active = false;
			Invalidate(TitleBounds);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Only repaints that touch the strip draw it, and the clip region keeps the title
			// painting inside the strip.
			if (e.ClipRectangle.IntersectsWith(TitleBounds))
			{
				using (var clip = new Region(TitleBounds))
				{
					OnNonClientPaint(new NonClientPaintEventArgs(e.Graphics, TitleBounds, clip, _active));
				}
			}
		}

		protected virtual void OnNonClientPaint(NonClientPaintEventArgs e)
		{
			var g = e.Graphics;
			g.SetClip(e.ClipRegion, System.Drawing.Drawing2D.CombineMode.Intersect);
			using (var background = new SolidBrush(e.Active ? ColorTitleBar : ColorBorderInactive))
			{
				g.FillRectangle(background, e.Bounds);
			}
			var padding = _style.TitlePadding;
			// The title box runs from the left padding to the minimize button, the leftmost
			// button, so the text area ends where the buttons begin.
			var titleBounds = Rectangle.FromLTRB(e.Bounds.Left + padding.Left, e.Bounds.Top + padding.Top,
				_minimize.Bounds.Left - padding.Right, e.Bounds.Bottom - padding.Bottom);
			using (var format = CaptionButton.NewStringFormat())
			using (var brush = new SolidBrush(ColorTitleText))
			{
				g.DrawString(Text, _style.TitleFont, brush, titleBounds, format);
			}
			foreach (var button in _buttons)
			{
				button.DrawButton(Handle, g, _style, true, e.Active);
			}
			// The clip is reset so the Graphics is left as OnPaint received it.
			g.ResetClip();
		}

		/// <summary>
		/// Buttons take precedence over the caption: a visible button under the point gives its
		/// code, else the strip gives HTCAPTION and the rest HTCLIENT, all computed from client
		/// coordinates.
		/// </summary>
		int HitTest(Point point)
		{
			var button = _buttons.FirstOrDefault(b => b.Visible && b.Bounds.Contains(point));
			if (button != null)
			{
				return (int)button.HitTestCode;
			}
			return (int)(TitleBounds.Contains(point) ? Win32.NcHitTestResult.HTCAPTION : Win32.NcHitTestResult.HTCLIENT);
		}

		NonClientMouseEventArgs NonClient(MouseEventArgs e)
		{
			return new NonClientMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta, HitTest(e.Location));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			OnNonClientMouseMove(NonClient(e));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			OnNonClientMouseDown(NonClient(e));
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			OnNonClientMouseUp(NonClient(e));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			// Leaving the form reports HTNOWHERE at (-1,-1), which matches no button, so every
			// button drops back to Normal.
			OnNonClientMouseMove(new NonClientMouseEventArgs(MouseButtons.None, 0, -1, -1, 0, (int)Win32.NcHitTestResult.HTNOWHERE));
		}

		protected virtual void OnNonClientMouseMove(NonClientMouseEventArgs e)
		{
			if (_dragging)
			{
				// Screen coordinates are used because the form moves under the pointer. Example: a
				// press at screen (100,50) with the form at (300,200), and the pointer now at
				// (130,40), moves the form to (330,190).
				var offset = PointToScreen(e.Location);
				Location = new Point(_dragLocation.X + offset.X - _dragStart.X, _dragLocation.Y + offset.Y - _dragStart.Y);
				e.Handled = true;
				return;
			}
			foreach (var button in _buttons)
			{
				var over = (int)button.HitTestCode == e.HitTest;
				// A hovered button shows Pressed only while it is the one held down, so moving off
				// it and back restores the pressed look.
				SetState(button, over ? (_pressed == button ? CaptionButtonState.Pressed : CaptionButtonState.Over) : CaptionButtonState.Normal);
			}
		}

		protected virtual void OnNonClientMouseDown(NonClientMouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			_pressed = _buttons.FirstOrDefault(b => (int)b.HitTestCode == e.HitTest && b.Enabled);
			// A press on an enabled button arms it. Otherwise a press on the caption of a Normal
			// window starts a drag, so maximized and disabled-button presses do neither.
			if (_pressed != null)
			{
				SetState(_pressed, CaptionButtonState.Pressed);
			}
			else if (e.HitTest == (int)Win32.NcHitTestResult.HTCAPTION && WindowState == FormWindowState.Normal)
			{
				_dragging = true;
				_dragStart = PointToScreen(e.Location);
				_dragLocation = Location;
			}
			e.Handled = _pressed != null || _dragging;
		}

		protected virtual void OnNonClientMouseUp(NonClientMouseEventArgs e)
		{
			// Any button's release ends a drag.
			_dragging = false;
			if (e.Button == MouseButtons.Right && e.HitTest == (int)Win32.NcHitTestResult.HTCAPTION)
			{
				// The menu opens at the pointer only if CreateMenu returns one; the base class
				// returns none.
				CreateMenu(Menus.System)?.Show(this, e.Location);
				e.Handled = true;
			}
			var button = _pressed;
			_pressed = null;
			// _pressed was cleared above, so a right release also drops a pending left press.
			if (e.Button != MouseButtons.Left || button == null)
			{
				return;
			}
			// The click fires only when the release is over the same button; releasing elsewhere
			// just returns the button to Normal.
			var clicked = (int)button.HitTestCode == e.HitTest;
			SetState(button, clicked ? CaptionButtonState.Over : CaptionButtonState.Normal);
			if (clicked)
			{
				button.OnClick?.Invoke();
				e.Handled = true;
			}
		}

		void SetState(CaptionButton button, CaptionButtonState state)
		{
			// Repaints only the button's rectangle, and only on a real change, so plain mouse
			// moves do not keep invalidating.
			if (button.State != state)
			{
				button.State = state;
				Invalidate(button.Bounds);
			}
		}
	}

	public class FormStyle
	{
		public Padding TitlePadding { get; set; }
		public Font TitleFont { get; set; }
	}

	/// <summary>
	/// NewButtonStyle fills all five states: normal, hover, pressed and the two disabled looks.
	/// </summary>
	public class FormButtonStyle
	{
		public State NormalState { get; set; }
		public State HoverState { get; set; }
		public State ActiveState { get; set; }
		public State DisabledForegroundState { get; set; }
		public State DisabledBackgroundState { get; set; }
		public Image Image1X { get; set; }
		public Image Image2X { get; set; }
	}

	public class State
	{
		public State()
		{
			// Fully opaque by default; in this file only the disabled states in NewButtonStyle set
			// lower values.
			Alpha = 1;
		}

		public Color Background { get; set; }
		// Images drawn in this state instead of the button style's.
		public Image Image1X { get; set; }
		public Image Image2X { get; set; }
		public float Alpha { get; set; }
	}

	public enum CaptionButtonState
	{
		Normal,
		Over,
		Pressed,
		Expanded,
	}

	public static class Win32
	{
		/// <summary>
		/// Win32 non-client hit-test codes, compared as ints with HitTest's result.
		/// </summary>
		public enum NcHitTestResult
		{
			HTTRANSPARENT = -1,
			HTNOWHERE = 0,
			HTCLIENT = 1,
			HTCAPTION = 2,
			HTMINBUTTON = 8,
			HTMAXBUTTON = 9,
			HTCLOSE = 20,
		}
	}
}
