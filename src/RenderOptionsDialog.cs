/*
 * Lets the user choose an OpenGL or a CUDA fractal engine, and builds the chosen engine right away
 * so its device details can be shown. Each radio button's CheckedChanged handler disposes the
 * current engine and, if its button is now checked, creates the new one. updateVideoInfo then
 * refills the device table from that engine's InfoEntry list. OK and Cancel set DialogResult and
 * close the dialog, and Engine exposes whatever engine was last created.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Fractron2
{
    public class RenderOptionsDialog : Form
    {
        System.Type prevEngineType = null;
        /// <summary>
        /// The current engine, or null if none is selected or its construction failed; the radio
        /// handlers dispose it before replacing it, and the Dispose override does not touch it.
        /// </summary>
        FractalEngine engine = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox engineGroupBox;
        private System.Windows.Forms.RadioButton cudaRadioButton;
        private System.Windows.Forms.RadioButton openglRadioButton;
        private System.Windows.Forms.Label openglLabel;
        private System.Windows.Forms.Label cudaLabel;
        private System.Windows.Forms.Label deviceNameLabel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.TableLayoutPanel deviceTable;
        private System.Windows.Forms.GroupBox deviceBox;
        
        public RenderOptionsDialog()
        {
            InitializeComponent();
        }

        public FractalEngine Engine
        {
            get { return engine; }
        }

        #region Overrides

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        /// <summary>
        /// Runs when this button is checked and when it is unchecked; disposing first in both cases
        /// keeps at most one engine alive.
        /// </summary>
        private void openglRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (engine != null)
            {
                engine.Dispose();
                engine = null;
            }
            if (openglRadioButton.Checked)
            {
                try
                {
                    engine = new OpenGLFractalEngine();
                }
                catch (System.Exception)
                {
                    // On failure engine stays null, so updateVideoInfo skips its work and the
                    // table keeps its previous rows under the "Error" label.
                    deviceNameLabel.Text = "Error";
                }
            }

            updateVideoInfo();
        }

        private void cudaRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (engine != null)
            {
                engine.Dispose();
                engine = null;
            }
            if (cudaRadioButton.Checked)
            {
                try
                {
                    engine = new CudaFractalEngine();
                }
                catch (System.Exception ex)
                {
                    // Unlike the OpenGL path, a CUDA failure also reports the exception through
                    // CrashForm.
                    CrashForm.Show(ex);
                    deviceNameLabel.Text = "Error";
                }
            }

            updateVideoInfo();
        }

        /// <summary>
        /// Does nothing when engine is null; otherwise it clears the table and adds two labels per
        /// entry, name then value, so 3 entries make 6 labels in 3 rows.
        /// </summary>
        private void updateVideoInfo()
        {
            if (engine != null)
            {
                deviceNameLabel.Text = engine.GetDeviceName();
                deviceTable.Controls.Clear();
                // Resetting RowCount after clearing makes the rows grow again from the top.
                deviceTable.RowCount = 0;
                deviceTable.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
                Label item = null;
                foreach (var infoEntry in engine.GetDeviceInfo())
                {
                    item = new Label();
                    item.Text = infoEntry.Name;
                    item.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    deviceTable.Controls.Add(item);
                    item = new Label();
                    // Value must be non-null, since ToString is called on it.
                    item.Text = infoEntry.Value.ToString();
                    item.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    deviceTable.Controls.Add(item);
                }
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private void InitializeComponent()
        {
            this.engineGroupBox = new System.Windows.Forms.GroupBox();
            this.deviceNameLabel = new System.Windows.Forms.Label();
            this.cudaLabel = new System.Windows.Forms.Label();
            this.openglLabel = new System.Windows.Forms.Label();
            this.cudaRadioButton = new System.Windows.Forms.RadioButton();
            this.openglRadioButton = new System.Windows.Forms.RadioButton();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.deviceTable = new System.Windows.Forms.TableLayoutPanel();
            this.deviceBox = new System.Windows.Forms.GroupBox();
            this.engineGroupBox.SuspendLayout();
            this.deviceBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // engineGroupBox
            // 
            this.engineGroupBox.Controls.Add(this.cudaLabel);
            this.engineGroupBox.Controls.Add(this.openglLabel);
            this.engineGroupBox.Controls.Add(this.cudaRadioButton);
            this.engineGroupBox.Controls.Add(this.openglRadioButton);
            this.engineGroupBox.Location = new System.Drawing.Point(12, 12);
            this.engineGroupBox.Name = "engineGroupBox";
            this.engineGroupBox.Size = new System.Drawing.Size(330, 167);
            this.engineGroupBox.TabIndex = 0;
            this.engineGroupBox.TabStop = false;
            this.engineGroupBox.Text = "Rendering Engine";
            // 
            // deviceNameLabel
            // 
            this.deviceNameLabel.AutoSize = true;
            this.deviceNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deviceNameLabel.Location = new System.Drawing.Point(6, 16);
            this.deviceNameLabel.Name = "deviceNameLabel";
            this.deviceNameLabel.Size = new System.Drawing.Size(131, 16);
            this.deviceNameLabel.TabIndex = 5;
            this.deviceNameLabel.Text = "Video Card Name";
            // 
            // cudaLabel
            // 
            this.cudaLabel.Location = new System.Drawing.Point(23, 110);
            this.cudaLabel.Name = "cudaLabel";
            this.cudaLabel.Size = new System.Drawing.Size(301, 42);
            this.cudaLabel.TabIndex = 3;
            this.cudaLabel.Text = "This rendering engine uses NVidia's CUDA framework. It runs faster than the OpenGL renderer, but requires a CUDA capable video card.";
            // 
            // openglLabel
            // 
            this.openglLabel.Location = new System.Drawing.Point(23, 42);
            this.openglLabel.Name = "openglLabel";
            this.openglLabel.Size = new System.Drawing.Size(301, 42);
            this.openglLabel.TabIndex = 2;
            this.openglLabel.Text = "This is the default rendering engine. It will work on any video card that supports OpenGL 2.0 or higher.";
            // 
            // cudaRadioButton
            // 
            this.cudaRadioButton.AutoSize = true;
            this.cudaRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cudaRadioButton.Location = new System.Drawing.Point(6, 87);
            this.cudaRadioButton.Name = "cudaRadioButton";
            this.cudaRadioButton.Size = new System.Drawing.Size(119, 20);
            this.cudaRadioButton.TabIndex = 1;
            this.cudaRadioButton.TabStop = true;
            this.cudaRadioButton.Text = "NVidia CUDA";
            this.cudaRadioButton.UseVisualStyleBackColor = true;
            this.cudaRadioButton.CheckedChanged += new System.EventHandler(this.cudaRadioButton_CheckedChanged);
            // 
            // openglRadioButton
            // 
            this.openglRadioButton.AutoSize = true;
            this.openglRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.openglRadioButton.Location = new System.Drawing.Point(6, 19);
            this.openglRadioButton.Name = "openglRadioButton";
            this.openglRadioButton.Size = new System.Drawing.Size(82, 20);
            this.openglRadioButton.TabIndex = 0;
            this.openglRadioButton.TabStop = true;
            this.openglRadioButton.Text = "OpenGL";
            this.openglRadioButton.UseVisualStyleBackColor = true;
            this.openglRadioButton.CheckedChanged += new System.EventHandler(this.openglRadioButton_CheckedChanged);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(267, 432);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(12, 432);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // deviceTable
            // 
            this.deviceTable.AutoScroll = true;
            this.deviceTable.ColumnCount = 2;
            this.deviceTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.deviceTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.deviceTable.Location = new System.Drawing.Point(6, 39);
            this.deviceTable.Name = "deviceTable";
            this.deviceTable.RowCount = 6;
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.deviceTable.Size = new System.Drawing.Size(318, 196);
            this.deviceTable.TabIndex = 6;
            // 
            // deviceBox
            // 
            this.deviceBox.Controls.Add(this.deviceNameLabel);
            this.deviceBox.Controls.Add(this.deviceTable);
            this.deviceBox.Location = new System.Drawing.Point(12, 185);
            this.deviceBox.Name = "deviceBox";
            this.deviceBox.Size = new System.Drawing.Size(330, 241);
            this.deviceBox.TabIndex = 7;
            this.deviceBox.TabStop = false;
            this.deviceBox.Text = "Video Device";
            // 
            // RenderOptionsDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(483, 504);
            this.Controls.Add(this.deviceBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.engineGroupBox);
            this.Name = "RenderOptionsDialog";
            this.Text = "RenderOptionsDialog";
            this.engineGroupBox.ResumeLayout(false);
            this.engineGroupBox.PerformLayout();
            this.deviceBox.ResumeLayout(false);
            this.deviceBox.PerformLayout();
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// A name/value pair shown as one row of the device table.
    /// </summary>
    public struct InfoEntry
    {
        public string Name;
        public object Value;

        public InfoEntry(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
