/*
 * Integration tests for the fractal renderer, run against real windows and a real GL context.
 * Render shows a throwaway form with a GL view, builds the CUDA or OpenGL engine, iterates it,
 * draws and reads the pixels back for colour checks. Other tests drive the main window, options
 * dialog, palette control, crash form and file round trip. FractalManager is static state shared
 * across tests, so tests that depend on it set its fractal or selection first.
 */
namespace Fractron2.Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    using OpenTK;
    using OpenTK.Graphics.OpenGL;
    using MTUtil;
    using Xunit;

    public class Fractron2Tests
    {
        /// <summary>
        /// Width and height of every test view and engine buffer; Pixel assumes rows exactly this
        /// wide.
        /// </summary>
        const int Side = 256;

        /// <summary>
        /// Exposes the protected OnMouseDown so a test can feed the palette a left click without
        /// real mouse input.
        /// </summary>
        class ClickablePalette : PaletteControl
        {
            public void LeftClick(int x, int y)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }
        }

        // Shows a GL view in the form and makes its context current.
        static GLControl ShowView(Form form)
        {
            GLControl view = new GLControl();
            view.Size = new Size(Side, Side);
            form.Controls.Add(view);
            form.Show();
            // Pumps pending window messages so the newly shown form finishes appearing before its
            // context is made current; later GL calls in the caller then target this view.
            Application.DoEvents();
            view.MakeCurrent();
            return view;
        }

        // The RGBA bytes of the rows of the view's lower left corner, bottom row first.
        static byte[] ReadPixels(int width = Side, int height = Side)
        {
            // Four bytes per pixel, e.g. 256 × 256 × 4 = 262144 bytes for the default size.
            byte[] pixels = new byte[width * height * 4];
            GL.ReadPixels(0, 0, width, height, OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            return pixels;
        }

        static Color Pixel(byte[] pixels, int x, int y)
        {
            // Row-major with Side-wide rows, and y counts up from the bottom because GL returns
            // the bottom row first; (128, 128) gives index (128·256 + 128)·4 = 131584. The alpha
            // byte at i + 3 is ignored.
            int i = (y * Side + x) * 4;
            return Color.FromArgb(pixels[i], pixels[i + 1], pixels[i + 2]);
        }

        // The brightest pixel within two pixels of (x, y).
        static Color Brightest(byte[] pixels, int x, int y)
        {
            // Searches the 5 × 5 block around (x, y), 25 samples, ordered by falling R+G+B sum;
            // because OrderBy is stable, ties keep the first sample. Every point the tests pass
            // lies at least two pixels inside the 256-pixel view, so all samples stay in the
            // buffer.
            return (from dx in Enumerable.Range(-2, 5) from dy in Enumerable.Range(-2, 5)
                    select Pixel(pixels, x + dx, y + dy)).OrderBy(c => -(c.R + c.G + c.B)).First();
        }

        static byte[] Render(bool cuda, Fractal fractal)
        {
            // Set before the engine exists, so creating, iterating and rendering all happen with
            // this fractal in place.
            FractalManager.Fractal = fractal;
            using (Form form = new Form())
            {
                // The view's context is current while the engine is built and run, so ReadPixels
                // reads the image that engine drew.
                ShowView(form);
                using (FractalEngine engine = cuda ? new CudaFractalEngine() : new OpenGLFractalEngine())
                {
                    engine.Allocate(Side, Side);
                    for (int i = 0; i < 60; i++)
                        engine.Iterate();
                    engine.RenderFractal();
                    // Pixels are read inside both using blocks, before the engine and form are
                    // disposed.
                    return ReadPixels();
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EngineRendersTheDefaultTriangleWithBranchColoursAndAHole(bool cuda)
        {
            byte[] pixels = Render(cuda, Fractal.BuildDefault());

            // The camera's scale of 2 puts fractal point (x, y) at pixel (128 + 64x, 128 + 64y).
            Assert.Equal(Color.Black.ToArgb(), Pixel(pixels, 128, 128).ToArgb());
            // Neighbourhoods are used because individual points can be sparse. By the mapping
            // above these pixels are fractal points (0, 0.95), (0.83, -0.47) and (-0.83, -0.47),
            // e.g. (181 − 128)/64 ≈ 0.83.
            Color top = Brightest(pixels, 128, 189), right = Brightest(pixels, 181, 98), left = Brightest(pixels, 75, 98);
            // Each corner must be dominated by its own branch's channel and brighter than 100; the
            // colour is put into the failure message.
            Assert.True(top.G > 100 && top.G > top.R && top.G > top.B, "top " + top);
            Assert.True(right.R > 100 && right.R > right.G && right.R > right.B, "right " + right);
            Assert.True(left.B > 100 && left.B > left.R && left.B > left.G, "left " + left);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EngineMovesPointsByTheBranchFactors(bool cuda)
        {
            // Every point is sent to q = (0.5, 0), and Polar alone takes q to (theta / pi, r - 1) = (0.5, -0.5).
            Fractal fractal = new Fractal();
            Branch branch = new Branch();
            branch.Transform = new Affine2D(0, 0, 0, 0, .5f, 0);
            // Zeroing Linear leaves Polar to act alone, as the comment above requires.
            branch.SetFactor(FactorType.Linear, 0);
            branch.SetFactor(FactorType.Polar, 1);
            fractal.Branches.Add(branch);

            byte[] pixels = Render(cuda, fractal);

            // (0.5, -0.5) maps to pixel (128 + 32, 128 − 32) = (160, 96), which must be lit.
            Assert.NotEqual(Color.Black.ToArgb(), Brightest(pixels, 160, 96).ToArgb());
            // Pixel (160, 128) is q itself; it must stay dark, showing the points were moved off
            // q.
            Assert.Equal(Color.Black.ToArgb(), Brightest(pixels, 160, 128).ToArgb());
        }

        [Fact]
        public void MainWindowFillsInTheDefaultFractalWhileIdle()
        {
            FractalManager.Fractal = Fractal.BuildDefault();
            MainForm form = new MainForm();
            try
            {
                form.Show();
                Application.DoEvents();
                // Calls the idle handler directly 40 times, so the test does not depend on the
                // message loop going idle.
                for (int i = 0; i < 40; i++)
                    form.HandleIdle(null, EventArgs.Empty);
                // Single throws unless the form holds exactly one GLControl among its direct
                // children.
                GLControl view = form.Controls.OfType<GLControl>().Single();
                view.Refresh();
                view.MakeCurrent();
                byte[] pixels = ReadPixels(view.Width, view.Height);
                // Byte 4i + 1 is the green channel of pixel i; more than 500 pixels need green
                // above 50. The buffer uses the view's own size, not Side.
                Assert.True(Enumerable.Range(0, view.Width * view.Height).Count(i => pixels[4 * i + 1] > 50) > 500);
            }
            finally
            {
                // Closes the main window even when an assertion fails.
                form.Close();
            }
        }

        [Fact]
        public void RenderOptionsDialogBuildsTheCheckedEngineAndListsItsDevice()
        {
            using (Form form = new Form())
            using (RenderOptionsDialog dialog = new RenderOptionsDialog())
            {
                // A current GL context exists before the dialog builds either engine.
                ShowView(form);
                dialog.Show();
                ((RadioButton)dialog.Controls.Find("cudaRadioButton", true)[0]).Checked = true;
                Assert.IsType<CudaFractalEngine>(dialog.Engine);
                Assert.Equal(Cuda.Device.GetDevices()[0].Name, dialog.Controls.Find("deviceNameLabel", true)[0].Text);
                Control table = dialog.Controls.Find("deviceTable", true)[0];
                // Only even-indexed children are compared, i.e. the first, third and later
                // controls of the table, which must be these labels in order.
                Assert.Equal(new[] { "Cores", "Speed", "Memory", "Registers", "Shared Memory" },
                    table.Controls.Cast<Control>().Where((c, i) => i % 2 == 0).Select(c => c.Text));

                ((RadioButton)dialog.Controls.Find("openglRadioButton", true)[0]).Checked = true;
                Assert.IsType<OpenGLFractalEngine>(dialog.Engine);
                // The test disposes the OpenGL engine it got from the dialog.
                dialog.Engine.Dispose();
            }
        }

        [Fact]
        public void PaletteClickSetsTheSelectedBranchColour()
        {
            FractalManager.Fractal = Fractal.BuildDefault();
            FractalManager.SelectedBranchIndex = 2;
            object triggeredBy = null;
            FractalChangedHandler handler = delegate(Fractal frac, object sender) { triggeredBy = sender; };
            FractalManager.GeometryChanged += handler;
            using (ClickablePalette palette = new ClickablePalette())
            {
                // The expected colour is one pixel less on each axis, divided by 255: 65 gives
                // 64/255 and 193 gives 192/255.
                palette.LeftClick(65, 193);
                // Unsubscribed before the asserts so the static event does not keep this handler
                // for later tests.
                FractalManager.GeometryChanged -= handler;
                Assert.Equal(new Vec2(64 / 255f, 192 / 255f), FractalManager.Branches[2].Color);
                Assert.Same(palette, triggeredBy);
            }
        }

        [Fact]
        public void SelectionOutsideTheBranchesIsNoneAndSamplesBlack()
        {
            FractalManager.Fractal = Fractal.BuildDefault();
            FractalManager.SelectedBranchIndex = 1;
            Assert.Same(FractalManager.Branches[1], FractalManager.SelectedBranch);
            // The default fractal has three branches, so index 3 is out of range and the selection
            // falls back to -1.
            FractalManager.SelectedBranchIndex = 3;
            Assert.Equal(-1, FractalManager.SelectedBranchIndex);
            Assert.Null(FractalManager.SelectedBranch);
            Assert.Equal(Color.Black, FractalManager.SampleBranchColor(3));
            // Branch 1's colour (1, 0.5) reads palette pixel (255, 127).
            Assert.Equal(FractalManager.Palette.GetPixel(255, 127), FractalManager.SampleBranchColor(0));
        }

        [Fact]
        public void DefaultPaletteIsWhiteInTheCentreAndRedAtTheRightEdge()
        {
            Bitmap palette = DefaultPaletteGenerator.GenerateDefaultPalette();
            Color centre = palette.GetPixel(127, 127), right = palette.GetPixel(255, 127);
            Assert.True(centre.R > 250 && centre.G > 250 && centre.B > 250, centre.ToString());
            // Red must be full with green below 8 and no blue.
            Assert.True(right.R == 255 && right.G < 8 && right.B == 0, right.ToString());
        }

        [Fact]
        public void SavedFractalReadsBackWithItsBranchesAndFactors()
        {
            Fractal fractal = Fractal.BuildDefault();
            fractal.Gamma = 3.5f;
            Branch extra = new Branch();
            extra.Transform = new Affine2D(.1f, .2f, .3f, .4f, .5f, .6f);
            extra.Color = new Vec2(.7f, .8f);
            // Each factor gets a distinct value, (int)f + 1, so a dropped or swapped factor fails
            // the check below.
            foreach (FactorType f in Enum.GetValues(typeof(FactorType)))
                extra.SetFactor(f, (int)f + 1);
            fractal.Branches.Add(extra);
            FractalManager.Fractal = fractal;
            string file = Path.GetTempFileName();

            FractalManager.WriteToFile(file);
            // Replacing the fractal first ensures the asserts see what was read, not what was left
            // in memory.
            FractalManager.Fractal = Fractal.BuildDefault();
            FractalManager.ReadFromFile(file);
            File.Delete(file);

            Fractal read = FractalManager.Fractal;
            // Three default branches plus the extra make four; the extra is at index 3.
            Assert.Equal(4, read.Branches.Count);
            Assert.Equal(3.5f, read.Gamma);
            Assert.Equal(extra.Transform, read.Branches[3].Transform);
            Assert.Equal(extra.Color, read.Branches[3].Color);
            foreach (FactorType f in Enum.GetValues(typeof(FactorType)))
                Assert.Equal((int)f + 1, read.Branches[3].GetFactor(f));
        }

        [Fact]
        public void CrashFormShowsTheExceptionText()
        {
            string shown = null;
            Timer timer = new Timer();
            timer.Interval = 100;
            // Windows Forms timer ticks arrive through the UI thread's message loop, so this polls
            // every 100 ms while the crash form's messages are being pumped.
            timer.Tick += delegate
            {
                Form crash = Application.OpenForms.OfType<CrashForm>().FirstOrDefault();
                // Until the crash form is open, the tick returns and polling continues.
                if (crash == null)
                    return;
                // Stopped before Close so no further tick runs during shutdown.
                timer.Stop();
                // The crash form's first child control is expected to carry the exception text.
                shown = crash.Controls[0].Text;
                crash.Close();
            };
            timer.Start();
            CrashForm.Show(new InvalidOperationException("no device"));
            Assert.Contains("no device", shown);
        }
    }
}
