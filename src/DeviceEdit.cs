/*
 * A fixed dialog that edits one device's identifier and port. Value fills the two fields from a
 * DeviceConfiguration and reads them back as a new one. The OK and Cancel buttons close the dialog
 * with the matching DialogResult, and Enter and Esc also trigger them.
 */
using Zalrator.ExtendedCSharpItems.Controls;
using System.Windows.Forms;
namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Edits one DeviceConfiguration.
    /// </summary>
    internal class DeviceEdit : Form
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        private void InitializeComponent() {
            this.btnCancel1 = new System.Windows.Forms.Button();
            this.btnOK1 = new System.Windows.Forms.Button();
            this.inpPort = new Zalrator.ExtendedCSharpItems.Controls.NumberBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.inpName = new System.Windows.Forms.TextBox();
            this.lblName = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnCancel1
            // 
            this.btnCancel1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnCancel1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel1.Location = new System.Drawing.Point(166, 69);
            this.btnCancel1.Name = "btnCancel1";
            this.btnCancel1.Size = new System.Drawing.Size(70, 28);
            this.btnCancel1.TabIndex = 4;
            this.btnCancel1.Text = "Storno";
            this.btnCancel1.UseVisualStyleBackColor = true;
            // 
            // btnOK1
            // 
            this.btnOK1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnOK1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK1.Location = new System.Drawing.Point(242, 69);
            this.btnOK1.Name = "btnOK1";
            this.btnOK1.Size = new System.Drawing.Size(70, 28);
            this.btnOK1.TabIndex = 5;
            this.btnOK1.Text = "O&K";
            this.btnOK1.UseVisualStyleBackColor = true;
            // 
            // inpPort
            // 
            this.inpPort.Default = ((uint)(0u));
            this.inpPort.Location = new System.Drawing.Point(93, 32);
            this.inpPort.Max = ((uint)(65535u));
            this.inpPort.Min = ((uint)(1u));
            this.inpPort.Name = "inpPort";
            this.inpPort.Size = new System.Drawing.Size(99, 20);
            this.inpPort.TabIndex = 3;
            this.inpPort.Value = ((uint)(59000u));
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(6, 35);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 2;
            this.lblPort.Text = "&Port:";
            // 
            // inpName
            // 
            this.inpName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.inpName.Location = new System.Drawing.Point(93, 6);
            this.inpName.MaxLength = 255;
            this.inpName.Name = "inpName";
            this.inpName.Size = new System.Drawing.Size(219, 20);
            this.inpName.TabIndex = 1;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(6, 9);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(65, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Identifikátor:";
            // 
            // DeviceEdit
            // 
            this.AcceptButton = this.btnOK1;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel1;
            this.ClientSize = new System.Drawing.Size(324, 109);
            this.Controls.Add(this.btnCancel1);
            this.Controls.Add(this.btnOK1);
            this.Controls.Add(this.inpPort);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.inpName);
            this.Controls.Add(this.lblName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceEdit";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "#";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private Button btnCancel1;
        private Button btnOK1;
        private NumberBox inpPort;
        private Label lblPort;
        private TextBox inpName;
        private Label lblName;


        internal DeviceEdit()
        {
            InitializeComponent();
        }

        internal DeviceConfiguration Value
        {
            get
            {
                // NumberBox.Value is an unsigned 32-bit number and the cast keeps its low 16 bits.
                // The designer sets Max to 65535, so values up to that limit pass through
                // unchanged.
                return new DeviceConfiguration(inpName.Text, (ushort)inpPort.Value);
            }
            set
            {
                inpName.Text = value.Name;
                inpPort.Value = value.Port;
            }
        }

    }
}
