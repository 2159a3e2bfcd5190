/*
 * Builds the window and drives one engine. The GL view creates the engine on load, reallocates it
 * on every resize and paints it by tone mapping, while HandleIdle advances it one step per call
 * and repaints. Every engine call comes after MakeCurrent, because engines draw in whatever
 * context is current. The branch list and menu talk only to FractalManager, whose GeometryChanged
 * event keeps the list's length in step with the loaded fractal.
 */
namespace Fractron2
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    using OpenTK;

    /// <summary>
    /// The main window: the render view, the branch list with the palette, and the menu.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Null until the GL view has loaded; the handlers check it first.
        /// </summary>
        FractalEngine engine = null;
        GLControl glControl;
        ListBox branchList;
        Label statusLabel;

        public MainForm()
        {
            this.Text = "Fractron2";
            this.ClientSize = new Size(900, 620);

            // The fill-docked view is added first, so it takes the space the other controls leave.
            glControl = new GLControl();
            glControl.Dock = DockStyle.Fill;
            glControl.Load += HandleGLLoad;
            glControl.Resize += HandleGLResize;
            glControl.Paint += HandleGLPaint;
            Controls.Add(glControl);

            Panel branchPanel = new Panel();
            branchPanel.Dock = DockStyle.Right;
            branchPanel.Width = 262;
            branchList = new ListBox();
            branchList.Dock = DockStyle.Fill;
            branchList.SelectedIndexChanged += HandleBranchSelected;
            branchPanel.Controls.Add(branchList);
            PaletteControl paletteControl = new PaletteControl();
            paletteControl.Dock = DockStyle.Bottom;
            // Docking works the same way inside the panel: the list, added first, fills what the
            // bottom-docked palette leaves.
            branchPanel.Controls.Add(paletteControl);
            Controls.Add(branchPanel);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Bottom;
            Controls.Add(statusLabel);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            fileMenu.DropDownItems.Add("Open...", null, HandleOpenClicked);
            fileMenu.DropDownItems.Add("Save...", null, HandleSaveClicked);
            menu.Items.Add(fileMenu);
            menu.Items.Add("Render Options...", null, HandleRenderOptionsClicked);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // Fills the list for the fractal FractalManager already holds; UpdateBranchList does
            // not use its arguments.
            UpdateBranchList(null, null);
            // A loaded fractal may bring another number of branches.
            FractalManager.GeometryChanged += UpdateBranchList;
        }

        public void HandleIdle(object sender, EventArgs ea)
        {
            // Does nothing before the view has loaded or while the engine has no buffer.
            if (engine == null || !engine.IsAllocated())
                return;
            glControl.MakeCurrent();
            engine.Iterate();
            // Invalidate queues a Paint, which tone maps the updated accumulation onto the view.
            glControl.Invalidate();
            statusLabel.Text = engine.GetPerformanceMessage();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribes so FractalManager no longer calls the closed form.
            FractalManager.GeometryChanged -= UpdateBranchList;
            if (engine != null)
            {
                // GL objects can be deleted only in their own context, so that context is made
                // current first.
                glControl.MakeCurrent();
                engine.Dispose();
                engine = null;
            }
            base.OnFormClosed(e);
        }

        void HandleGLLoad(object sender, EventArgs ea)
        {
            // The GL context exists once the control is loaded.
            glControl.MakeCurrent();
            engine = new OpenGLFractalEngine();
            // Allocates the accumulation buffer at the view's first size.
            HandleGLResize(sender, ea);
        }

        void HandleGLResize(object sender, EventArgs ea)
        {
            // A minimized or collapsed view has no size to allocate, so the engine keeps its
            // previous size.
            if (engine == null || glControl.Width <= 0 || glControl.Height <= 0)
                return;
            glControl.MakeCurrent();
            // Deallocate comes before Allocate because Allocate makes new buffers without freeing
            // the old ones; the new buffer also restarts the render.
            engine.Deallocate();
            engine.Allocate(glControl.Width, glControl.Height);
        }

        void HandleGLPaint(object sender, PaintEventArgs ea)
        {
            if (engine == null || !engine.IsAllocated())
                return;
            glControl.MakeCurrent();
            engine.RenderFractal();
            glControl.SwapBuffers();
        }

        void UpdateBranchList(Fractal frac, object triggeredBy)
        {
            // Only the count is compared, so a fractal with the same number of branches keeps the
            // existing list and its selection.
            if (branchList.Items.Count == FractalManager.Branches.Count)
                return;
            branchList.Items.Clear();
            for (int i = 0; i < FractalManager.Branches.Count; i++)
                branchList.Items.Add("Branch " + (i + 1));
        }

        void HandleBranchSelected(object sender, EventArgs ea)
        {
            // SelectedIndex is -1 when nothing is selected, and that value is passed on unchanged.
            FractalManager.SelectedBranchIndex = branchList.SelectedIndex;
        }

        void HandleOpenClicked(object sender, EventArgs ea)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Fractals (*.xml)|*.xml|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    FractalManager.ReadFromFile(dialog.FileName);
            }
        }

        void HandleSaveClicked(object sender, EventArgs ea)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Fractals (*.xml)|*.xml|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    FractalManager.WriteToFile(dialog.FileName);
            }
        }

        void HandleRenderOptionsClicked(object sender, EventArgs ea)
        {
            // The dialog's engines are made in this view's GL context.
            glControl.MakeCurrent();
            using (RenderOptionsDialog dialog = new RenderOptionsDialog())
            {
                DialogResult result = dialog.ShowDialog(this);
                // With no engine from the dialog, the current engine is kept.
                if (dialog.Engine == null)
                    return;
                if (result == DialogResult.OK)
                {
                    // On OK the old engine is freed in the current context and the new one is
                    // sized to the view; on any other result the new engine is freed and the old
                    // one stays.
                    engine.Dispose();
                    engine = dialog.Engine;
                    HandleGLResize(sender, ea);
                }
                else
                    dialog.Engine.Dispose();
            }
        }
    }
}
