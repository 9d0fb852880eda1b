using System;
using System.Drawing;
using System.Windows.Forms;

namespace FinalWord
{
    partial class FinaWord
    {
        private System.ComponentModel.IContainer components = null;

        private Button btnStart;
        private Button btnStop;
        private Button btnLicense;
        private MicLevelMeter micLevelMeter;
        private VADSpeedo vadSpeedo;
        private galvonexTextBox txtTranscript;
        private galvonexListBox lstLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.btnLicense = new System.Windows.Forms.Button();
            this.micLevelMeter = new FinalWord.MicLevelMeter();
            this.vadSpeedo = new FinalWord.VADSpeedo();
            this.txtTranscript = new FinalWord.galvonexTextBox();
            this.lstLog = new FinalWord.galvonexListBox();
            this.SuspendLayout();

            this.btnStart.Location = new System.Drawing.Point(12, 12);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(120, 32);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "Start Dictation";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);

            this.btnStop.Enabled = false;
            this.btnStop.Location = new System.Drawing.Point(138, 12);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(96, 32);
            this.btnStop.TabIndex = 1;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);

            this.btnLicense.Location = new System.Drawing.Point(240, 12);
            this.btnLicense.Name = "btnLicense";
            this.btnLicense.Size = new System.Drawing.Size(96, 32);
            this.btnLicense.TabIndex = 2;
            this.btnLicense.Text = "License...";
            this.btnLicense.UseVisualStyleBackColor = true;
            this.btnLicense.Click += new System.EventHandler(this.btnLicense_Click);

            this.micLevelMeter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.micLevelMeter.Location = new System.Drawing.Point(12, 64);
            this.micLevelMeter.Name = "micLevelMeter";
            this.micLevelMeter.Size = new System.Drawing.Size(382, 28);
            this.micLevelMeter.TabIndex = 3;

            this.vadSpeedo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.vadSpeedo.Location = new System.Drawing.Point(400, 12);
            this.vadSpeedo.Name = "vadSpeedo";
            this.vadSpeedo.Size = new System.Drawing.Size(220, 96);
            this.vadSpeedo.TabIndex = 4;

            this.txtTranscript.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtTranscript.Location = new System.Drawing.Point(12, 120);
            this.txtTranscript.Name = "txtTranscript";
            this.txtTranscript.ReadOnly = true;
            this.txtTranscript.Size = new System.Drawing.Size(608, 214);
            this.txtTranscript.TabIndex = 5;

            this.lstLog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstLog.Location = new System.Drawing.Point(12, 342);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(608, 102);
            this.lstLog.TabIndex = 6;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 456);
            this.Controls.Add(this.lstLog);
            this.Controls.Add(this.txtTranscript);
            this.Controls.Add(this.vadSpeedo);
            this.Controls.Add(this.micLevelMeter);
            this.Controls.Add(this.btnLicense);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnStart);
            this.MinimumSize = new System.Drawing.Size(560, 360);
            this.Name = "FinaWord";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Final Word";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FinaWord_FormClosing);
            this.Load += new System.EventHandler(this.FinaWord_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
