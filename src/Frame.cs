/*
 * Supplies the parts a custom-drawn window frame uses for its non-client area. Two event-args
 * types carry either a mouse position with a Win32 hit-test code, or a paint target with its clip
 * region and active flag. CaptionButton paints itself: its State, Enabled and the window's active
 * flag pick one state of its Appearance. That state's background is filled first, then either Text
 * or a 1x/2x image is drawn inside Bounds. OnClick and Menu are only stored; this class never
 * reads them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop
{
	public class NonClientMouseEventArgs : MouseEventArgs
	{
		public NonClientMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta, int hitTest)
			: base(button, clicks, x, y, delta)
		{
			this.HitTest = hitTest;
		}

		public int HitTest { get; set; }
		/// <summary>
		/// Lets a handler mark the event as consumed; this class only stores the flag.
		/// </summary>
		public bool Handled { get; set; }
	}

	public class NonClientPaintEventArgs : EventArgs
	{
		public NonClientPaintEventArgs(Graphics g, Rectangle bounds, Region clipRegion, bool active)
		{
			this.Graphics = g;
			this.Bounds = bounds;
			this.ClipRegion = clipRegion;
			this.Active = active;
		}

		public Rectangle Bounds { get; private set; }
		public Region ClipRegion { get; private set; }
		public Graphics Graphics { get; private set; }
		public bool Active { get; private set; }
	}



	public class CaptionButton
	{
		public override string ToString()
		{
			return this.HitTestCode.ToString();
		}

		public CaptionButtonState State { get; set; }
		public Rectangle Bounds { get; set; }
		public FormButtonStyle Appearance { get; set; }
		public string Text { get; set; }
		public Win32.NcHitTestResult HitTestCode { get; set; }
		public bool Visible { get; set; }
		public bool Enabled { get; set; }
		public Action OnClick { get; set; }
		public CustomForm.Menus Menu { get; set; }

		/// <summary>
		/// New buttons are visible and enabled with no menu, and report HTTRANSPARENT until a
		/// hit-test code is assigned.
		/// </summary>
		public CaptionButton()
		{
			this.HitTestCode = Win32.NcHitTestResult.HTTRANSPARENT;
			this.Enabled = true;
			this.Visible = true;
			this.Menu = CustomForm.Menus.None;
		}

		/// <summary>
		/// An enabled button uses NormalState when the window is active and DisabledBackgroundState
		/// when it is not, HoverState when Over, and ActiveState for both Pressed and Expanded. A
		/// disabled button uses DisabledForegroundState or DisabledBackgroundState by the same
		/// active flag. With paintBackground, the title-bar or inactive-border colour goes down
		/// first, so translucent state colours blend over it.
		/// </summary>
		public void DrawButton(IntPtr handle, Graphics g, FormStyle style, bool paintBackground, bool active)
		{
			if (!this.Visible)
				return;
			if (paintBackground)
				using (var brush = new SolidBrush(active ? CustomForm.ColorTitleBar : CustomForm.ColorBorderInactive))
					g.FillRectangle(brush, this.Bounds);
			if (Enabled)
			{
				switch (this.State)
				{
					case CaptionButtonState.Normal:
						DrawButton(g, style, Bounds, Appearance, active ? Appearance.NormalState : Appearance.DisabledBackgroundState);
						break;
					case CaptionButtonState.Over:
						DrawButton(g, style, Bounds, Appearance, Appearance.HoverState);
						break;
					case CaptionButtonState.Pressed:
					case CaptionButtonState.Expanded:
						DrawButton(g, style, Bounds, Appearance, Appearance.ActiveState);
						break;
				}
			}
			else
			{
				DrawButton(g, style, Bounds, Appearance,
					active ? Appearance.DisabledForegroundState : Appearance.DisabledBackgroundState);
			}
		}

		private void DrawButton(Graphics g, FormStyle formStyle, Rectangle bounds, FormButtonStyle style, State state)
		{
			using (var brush = new SolidBrush(state.Background))
				g.FillRectangle(brush, bounds);

			// Stops before text or image layout when the bounds are empty, since the image choice
			// divides by the height.
			if (bounds.Width == 0 || bounds.Height == 0)
				return;

			// Any non-empty Text makes this a text button; otherwise the state's or the style's
			// images are drawn.
			if (!string.IsNullOrEmpty(Text))
			{
				DrawTextButton(g, formStyle, bounds);
			}
			else
			{
				DrawImageButton(g, bounds, style, state);
			}
		}

		private void DrawTextButton(Graphics g, FormStyle formStyle, Rectangle bounds)
		{
			var padding = formStyle.TitlePadding;
			var adjustedBounds = new Rectangle(
				bounds.Left + padding.Left,
				bounds.Top + padding.Top,
				bounds.Width - padding.Horizontal,
				bounds.Height - padding.Vertical);
			var font = formStyle.TitleFont;
			using (var stringFormat = NewStringFormat())
				using (var brush = new SolidBrush(CustomForm.ColorTitleText))
					g.DrawString(Text ?? "", font, brush, adjustedBounds, stringFormat);
		}

		internal static StringFormat NewStringFormat()
		{
			return new StringFormat
			{
				Trimming = StringTrimming.EllipsisCharacter,
				FormatFlags = StringFormatFlags.NoWrap,
				LineAlignment = StringAlignment.Center
			};
		}

		private static void DrawImageButton(Graphics g, Rectangle bounds, FormButtonStyle style, State state)
		{
			var image1x = state.Image1X ?? style.Image1X;
			var image2x = state.Image2X ?? style.Image2X;
			// Uses the 2x image when the 1x image is under 0.38 of the button height. A 16 px icon
			// in a 48 px button gives 0.33 and uses 2x; in a 32 px button it gives 0.5 and keeps
			// 1x. Images set on the state override the style's.
			var image = ((float)image1x.Height / bounds.Height) < 0.38 ? image2x : image1x;

			using (var imageAttributes = new System.Drawing.Imaging.ImageAttributes())
			{
				// Matrix33 scales the alpha channel, so an Alpha of 0.5 draws the whole image half
				// transparent.
				var colorMatrix = new System.Drawing.Imaging.ColorMatrix { Matrix33 = state.Alpha };
				imageAttributes.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default,
					System.Drawing.Imaging.ColorAdjustType.Bitmap);
				// Centres the image with integer division; an image larger than the button gets a
				// negative offset and spills past its edges.
				var x = bounds.Left + ((bounds.Width - image.Width) / 2);
				var y = bounds.Top + ((bounds.Height - image.Height) / 2);
				g.DrawImage(image, new Rectangle(x, y, image.Width, image.Height), 0, 0, image.Width, image.Height,
					GraphicsUnit.Pixel,
					imageAttributes);
			}
		}
	}
}
