namespace Sftp_n
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.lblLog = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lblIni = new System.Windows.Forms.Label();
            this.lblHost = new System.Windows.Forms.Label();
            this.lblLoc = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblCmdLine = new System.Windows.Forms.Label();
            this.lblTestMode = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblLog
            // 
            this.lblLog.AutoSize = true;
            this.lblLog.Location = new System.Drawing.Point(12, 184);
            this.lblLog.Name = "lblLog";
            this.lblLog.Size = new System.Drawing.Size(10, 13);
            this.lblLog.TabIndex = 1;
            this.lblLog.Text = "-";
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lblIni
            // 
            this.lblIni.AutoSize = true;
            this.lblIni.Location = new System.Drawing.Point(12, 40);
            this.lblIni.Name = "lblIni";
            this.lblIni.Size = new System.Drawing.Size(28, 13);
            this.lblIni.TabIndex = 2;
            this.lblIni.Text = "lblIni";
            // 
            // lblHost
            // 
            this.lblHost.AutoSize = true;
            this.lblHost.Location = new System.Drawing.Point(12, 74);
            this.lblHost.Name = "lblHost";
            this.lblHost.Size = new System.Drawing.Size(39, 13);
            this.lblHost.TabIndex = 3;
            this.lblHost.Text = "lblHost";
            // 
            // lblLoc
            // 
            this.lblLoc.AutoSize = true;
            this.lblLoc.Location = new System.Drawing.Point(12, 87);
            this.lblLoc.Name = "lblLoc";
            this.lblLoc.Size = new System.Drawing.Size(35, 13);
            this.lblLoc.TabIndex = 4;
            this.lblLoc.Text = "lblLoc";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 163);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(612, 10);
            this.progressBar1.TabIndex = 5;
            // 
            // lblCmdLine
            // 
            this.lblCmdLine.AutoSize = true;
            this.lblCmdLine.Location = new System.Drawing.Point(12, 9);
            this.lblCmdLine.Name = "lblCmdLine";
            this.lblCmdLine.Size = new System.Drawing.Size(47, 13);
            this.lblCmdLine.TabIndex = 7;
            this.lblCmdLine.Text = "cmdLine";
            // 
            // lblTestMode
            // 
            this.lblTestMode.AutoSize = true;
            this.lblTestMode.Location = new System.Drawing.Point(16, 120);
            this.lblTestMode.Name = "lblTestMode";
            this.lblTestMode.Size = new System.Drawing.Size(65, 13);
            this.lblTestMode.TabIndex = 8;
            this.lblTestMode.Text = "lblTestMode";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(636, 242);
            this.Controls.Add(this.lblTestMode);
            this.Controls.Add(this.lblCmdLine);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lblLoc);
            this.Controls.Add(this.lblHost);
            this.Controls.Add(this.lblIni);
            this.Controls.Add(this.lblLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "Ftp Batch";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblLog;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblIni;
        private System.Windows.Forms.Label lblHost;
        private System.Windows.Forms.Label lblLoc;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lblCmdLine;
        private System.Windows.Forms.Label lblTestMode;
    }
}
