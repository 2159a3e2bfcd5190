namespace Fractron2
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the text of an exception that stopped a part of the program.
    /// </summary>
    public class CrashForm : Form
    {
        CrashForm(Exception e)
        {
            this.Text = "Fractron2 has crashed";
            this.ClientSize = new Size(600, 400);

            TextBox text = new TextBox();
            text.ReadOnly = true;
            text.Multiline = true;
            text.ScrollBars = ScrollBars.Both;
            text.Text = e.ToString();
            text.Dock = DockStyle.Fill;
            Controls.Add(text);
        }

        public static void Show(Exception e)
        {
            using (CrashForm form = new CrashForm(e))
                form.ShowDialog();
        }
    }
}
