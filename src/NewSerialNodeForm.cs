/*
 * Modal dialog where the user picks or types a serial port name and enters a free-text
 * description. OK stays disabled until the combo text passes the check in comboBox_TextChanged.
 * The accepted name is read through SerialPort after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Calderix.Communication
{
    public class NewSerialNodeForm : Form
    {
        /// <summary>
        /// Holds the last accepted port name, or null while the current text is rejected, so
        /// SerialPort is null whenever OK is disabled.
        /// </summary>
        private string serialPort = null;
        public NewSerialNodeForm()
        {
            InitializeComponent();
            // Fills the dropdown with a snapshot of the port names found at construction; a name
            // not in the list can still be typed.
            this.comboBox.Items.AddRange(new SerialPortEnumeration().GetComPortList().ToArray());
        }
        public string SerialPort
        {
            get { return this.serialPort; }
        }

        public string Description
        {
            get { return textBoxDescription.Text; }
        }

        private void comboBox_TextChanged(object sender, EventArgs e)
        {
            string newText = comboBox.Text.Trim();
            // The pattern is unanchored, so one letter, digit or slash anywhere is enough: "COM3"
            // (length 4) is accepted, while empty text, all-punctuation text, or text of 32 or
            // more characters is rejected.
            if (Regex.IsMatch(newText, "[a-zA-Z0-9\\/]") && newText.Length < 32)
            {
                this.serialPort = newText;
                buttonOk.Enabled = true;
            }
            else
            {
                this.serialPort = null;
                buttonOk.Enabled = false;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.comboBox = new System.Windows.Forms.ComboBox();
            this.labelSerialPort = new System.Windows.Forms.Label();
            this.labelDescription = new System.Windows.Forms.Label();
            this.textBoxDescription = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(321, 77);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 0;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOk.Enabled = false;
            this.buttonOk.Location = new System.Drawing.Point(240, 77);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            // 
            // comboBox
            // 
            this.comboBox.FormattingEnabled = true;
            this.comboBox.Location = new System.Drawing.Point(12, 25);
            this.comboBox.Name = "comboBox";
            this.comboBox.Size = new System.Drawing.Size(172, 21);
            this.comboBox.TabIndex = 2;
            this.comboBox.TextChanged += new System.EventHandler(this.comboBox_TextChanged);
            //
            // labelSerialPort
            // 
            this.labelSerialPort.AutoSize = true;
            this.labelSerialPort.Location = new System.Drawing.Point(12, 9);
            this.labelSerialPort.Name = "labelSerialPort";
            this.labelSerialPort.Size = new System.Drawing.Size(55, 13);
            this.labelSerialPort.TabIndex = 3;
            this.labelSerialPort.Text = "Serial Port";
            //
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.Location = new System.Drawing.Point(190, 9);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(60, 13);
            this.labelDescription.TabIndex = 4;
            this.labelDescription.Text = "Description";
            //
            // textBoxDescription
            // 
            this.textBoxDescription.Location = new System.Drawing.Point(193, 26);
            this.textBoxDescription.Name = "textBoxDescription";
            this.textBoxDescription.Size = new System.Drawing.Size(203, 20);
            this.textBoxDescription.TabIndex = 5;
            // 
            // NewSerialNodeForm
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(408, 112);
            this.Controls.Add(this.textBoxDescription);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.labelSerialPort);
            this.Controls.Add(this.comboBox);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewSerialNodeForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Add Serial Port";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.ComboBox comboBox;
        private System.Windows.Forms.Label labelSerialPort;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.TextBox textBoxDescription;
    }
}
