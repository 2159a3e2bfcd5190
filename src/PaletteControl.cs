namespace Fractron2
{
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	
	using MTUtil;

	/// <summary>
	/// This control displays the currently-set palette and shows which
	/// part of the palette the currently-selected branch uses.  
	/// </summary>
	internal class PaletteControl : UserControl
	{
        private bool mouseIsDown = false;

		// The constructor
		public PaletteControl()
		{
			// Whenever the currently-selected branch changes, we
			// need to re-paint this control.
			FractalManager.BranchSelected +=
                delegate(Fractal frac, object triggeredBy)
                {
                    // The handler is never removed, so FractalManager keeps this control alive for
                    // the life of the application.
                    this.Invalidate();
                };
		}
		
		// Don't ever let this control get a size other than 258x258
		protected override Size DefaultMaximumSize
		{
			// Minimum, maximum and default are all 258, a 256-pixel palette plus a one-pixel
			// border on each side.
			get { return new Size(258, 258); }
		}
		protected override Size DefaultMinimumSize
		{
			get { return new Size(258, 258); }
		}
		protected override Size DefaultSize
		{
			get { return new Size(258, 258); }
		}

		// Fill in the control.  If the control looks funny, it's because
		// this method is wrong.
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			
			// draw a border
			g.DrawRectangle(Pens.Black, 0, 0, 257, 257);
			
			if(FractalManager.SelectedBranch != null)
			{
				// Draw the palette
				if(FractalManager.Palette != null)
					g.DrawImage(FractalManager.Palette, 1, 1, FractalManager.Palette.Width, FractalManager.Palette.Height);
				
				// Draw the indicator of what part of the palette the currently-selected
				// branch is pointing to.
				Vec2 c = FractalManager.SelectedBranch.Color;
				// The +1 offset matches the border; DoColorSelection subtracts it again, so a
				// click and the marker line up.
				int xPos = 1 + Util.Clamp((int)(c.X * 255), 0, 255);
				int yPos = 1 + Util.Clamp((int)(c.Y * 255), 0, 255);
				// A thick black ring under a thin white one keeps the marker visible on both light
				// and dark parts of the palette.
				using (Pen bigPen = new Pen(Color.Black, 3))
				using (Pen littlePen = new Pen(Color.White, 1))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.DrawEllipse(bigPen, xPos - 3, yPos - 3, 6, 6);
					g.DrawEllipse(littlePen, xPos - 3, yPos - 3, 6, 6);
					g.SmoothingMode = SmoothingMode.Default;
				}
			}
			else
			{
				g.FillRectangle(Brushes.Gray, 1, 1, 256, 256);
			}
		}

		// Figure out the pointer position from the coordinates
		void DoColorSelection(int x, int y)
		{
			if(FractalManager.SelectedBranch != null)
			{
				// apply the change
				float xColor = Util.Clamp((x - 1) / 255f, 0, 1);
				float yColor = Util.Clamp((y - 1) / 255f, 0, 1);

				// Make the change
				FractalManager.SelectedBranch.Color = new Vec2(xColor, yColor);
				
				// Show the change
				FractalManager.NotifyGeometryChanged(this);
				// Needed because colour changes raise GeometryChanged, not BranchSelected, which
				// is the only event that repaints this control.
				Invalidate();
			}
		}
		
		
		/// <summary>
		/// Left Click and Drag sets the position
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs ea)
		{
			if(ea.Button == MouseButtons.Left)
			{
				DoColorSelection(ea.X, ea.Y);
				// The flag is set only for the left button, so only a left drag keeps changing the
				// colour.
				mouseIsDown = true;
			}
			
			base.OnMouseDown(ea);
		}
		
		protected override void OnMouseUp(MouseEventArgs ea)
		{
			if(ea.Button == MouseButtons.Left)
				mouseIsDown = false;
			
			base.OnMouseUp(ea);
		}
		
		protected override void OnMouseMove(MouseEventArgs ea)
		{
			if(mouseIsDown)
				DoColorSelection(ea.X, ea.Y);
			
			base.OnMouseMove(ea);
		}
	}	
}
