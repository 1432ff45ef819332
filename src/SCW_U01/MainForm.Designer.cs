namespace SCW_U01
    {
    partial class MainForm
        {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
            }

        private void InitializeComponent()
            {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblChkInternet = new System.Windows.Forms.Label();
            this.lblDnld = new System.Windows.Forms.Label();
            this.lblChkInternetChk = new System.Windows.Forms.Label();
            this.lblDnldChk = new System.Windows.Forms.Label();
            this.processTimer = new System.Windows.Forms.Timer(this.components);
            this.lblChkDvcChk = new System.Windows.Forms.Label();
            this.lblChkDvc = new System.Windows.Forms.Label();
            this.lblUpdating = new System.Windows.Forms.Label();
            this.lblUpdatingChk = new System.Windows.Forms.Label();
            this.pbarUpdate = new System.Windows.Forms.ProgressBar();
            this.lblProgressStatus = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pictureBox1.Location = new System.Drawing.Point(30, 28);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(152, 340);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // lblChkInternet
            // 
            this.lblChkInternet.AutoSize = true;
            this.lblChkInternet.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblChkInternet.Location = new System.Drawing.Point(225, 73);
            this.lblChkInternet.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.lblChkInternet.Name = "lblChkInternet";
            this.lblChkInternet.Size = new System.Drawing.Size(256, 24);
            this.lblChkInternet.TabIndex = 2;
            this.lblChkInternet.Text = "Checking Internet connection";
            this.lblChkInternet.Visible = false;
            // 
            // lblDnld
            // 
            this.lblDnld.AutoSize = true;
            this.lblDnld.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblDnld.Location = new System.Drawing.Point(225, 112);
            this.lblDnld.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.lblDnld.Name = "lblDnld";
            this.lblDnld.Size = new System.Drawing.Size(212, 24);
            this.lblDnld.TabIndex = 3;
            this.lblDnld.Text = "Downloading update file";
            this.lblDnld.Visible = false;
            // 
            // lblChkInternetChk
            // 
            this.lblChkInternetChk.AutoSize = true;
            this.lblChkInternetChk.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblChkInternetChk.ForeColor = System.Drawing.Color.LimeGreen;
            this.lblChkInternetChk.Location = new System.Drawing.Point(512, 73);
            this.lblChkInternetChk.Name = "lblChkInternetChk";
            this.lblChkInternetChk.Size = new System.Drawing.Size(22, 24);
            this.lblChkInternetChk.TabIndex = 4;
            this.lblChkInternetChk.Text = "\x2713";
            this.lblChkInternetChk.Visible = false;
            // 
            // lblDnldChk
            // 
            this.lblDnldChk.AutoSize = true;
            this.lblDnldChk.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblDnldChk.ForeColor = System.Drawing.Color.FromArgb(0, 192, 0);
            this.lblDnldChk.Location = new System.Drawing.Point(512, 112);
            this.lblDnldChk.Name = "lblDnldChk";
            this.lblDnldChk.Size = new System.Drawing.Size(22, 24);
            this.lblDnldChk.TabIndex = 5;
            this.lblDnldChk.Text = "\x2713";
            this.lblDnldChk.Visible = false;
            // 
            // processTimer
            // 
            this.processTimer.Tick += new System.EventHandler(this.processTimer_Tick);
            // 
            // lblChkDvcChk
            // 
            this.lblChkDvcChk.AutoSize = true;
            this.lblChkDvcChk.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblChkDvcChk.ForeColor = System.Drawing.Color.LimeGreen;
            this.lblChkDvcChk.Location = new System.Drawing.Point(512, 151);
            this.lblChkDvcChk.Name = "lblChkDvcChk";
            this.lblChkDvcChk.Size = new System.Drawing.Size(22, 24);
            this.lblChkDvcChk.TabIndex = 7;
            this.lblChkDvcChk.Text = "\x2713";
            this.lblChkDvcChk.Visible = false;
            // 
            // lblChkDvc
            // 
            this.lblChkDvc.AutoSize = true;
            this.lblChkDvc.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblChkDvc.Location = new System.Drawing.Point(225, 151);
            this.lblChkDvc.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.lblChkDvc.Name = "lblChkDvc";
            this.lblChkDvc.Size = new System.Drawing.Size(253, 24);
            this.lblChkDvc.TabIndex = 6;
            this.lblChkDvc.Text = "Checking WF-R1 connection";
            this.lblChkDvc.Visible = false;
            // 
            // lblUpdating
            // 
            this.lblUpdating.AutoSize = true;
            this.lblUpdating.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblUpdating.Location = new System.Drawing.Point(225, 190);
            this.lblUpdating.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.lblUpdating.Name = "lblUpdating";
            this.lblUpdating.Size = new System.Drawing.Size(146, 24);
            this.lblUpdating.TabIndex = 8;
            this.lblUpdating.Text = "Updating device";
            this.lblUpdating.Visible = false;
            // 
            // lblUpdatingChk
            // 
            this.lblUpdatingChk.AutoSize = true;
            this.lblUpdatingChk.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblUpdatingChk.ForeColor = System.Drawing.Color.LimeGreen;
            this.lblUpdatingChk.Location = new System.Drawing.Point(512, 190);
            this.lblUpdatingChk.Name = "lblUpdatingChk";
            this.lblUpdatingChk.Size = new System.Drawing.Size(22, 24);
            this.lblUpdatingChk.TabIndex = 9;
            this.lblUpdatingChk.Text = "\x2713";
            this.lblUpdatingChk.Visible = false;
            // 
            // pbarUpdate
            // 
            this.pbarUpdate.Location = new System.Drawing.Point(271, 231);
            this.pbarUpdate.Maximum = 40;
            this.pbarUpdate.Name = "pbarUpdate";
            this.pbarUpdate.Size = new System.Drawing.Size(207, 17);
            this.pbarUpdate.TabIndex = 11;
            this.pbarUpdate.Visible = false;
            // 
            // lblProgressStatus
            // 
            this.lblProgressStatus.AutoSize = true;
            this.lblProgressStatus.Location = new System.Drawing.Point(268, 251);
            this.lblProgressStatus.Name = "lblProgressStatus";
            this.lblProgressStatus.Size = new System.Drawing.Size(35, 13);
            this.lblProgressStatus.TabIndex = 12;
            this.lblProgressStatus.Text = "label1";
            this.lblProgressStatus.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(579, 395);
            this.Controls.Add(this.lblProgressStatus);
            this.Controls.Add(this.pbarUpdate);
            this.Controls.Add(this.lblUpdatingChk);
            this.Controls.Add(this.lblUpdating);
            this.Controls.Add(this.lblChkDvcChk);
            this.Controls.Add(this.lblChkDvc);
            this.Controls.Add(this.lblDnldChk);
            this.Controls.Add(this.lblChkInternetChk);
            this.Controls.Add(this.lblDnld);
            this.Controls.Add(this.lblChkInternet);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WF-R1 Update Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
            }

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblChkInternet;
        private System.Windows.Forms.Label lblDnld;
        private System.Windows.Forms.Label lblChkInternetChk;
        private System.Windows.Forms.Label lblDnldChk;
        private System.Windows.Forms.Timer processTimer;
        private System.Windows.Forms.Label lblChkDvcChk;
        private System.Windows.Forms.Label lblChkDvc;
        private System.Windows.Forms.Label lblUpdating;
        private System.Windows.Forms.Label lblUpdatingChk;
        private System.Windows.Forms.ProgressBar pbarUpdate;
        private System.Windows.Forms.Label lblProgressStatus;
        }
    }
