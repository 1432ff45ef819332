namespace WELMETIX
	{
	partial class MainForm
		{
		private System.ComponentModel.IContainer components;

		protected override void Dispose (bool disposing)
			{
			if (disposing && components != null)
				components.Dispose ();
			base.Dispose (disposing);
			}

		private void InitializeComponent ()
			{
			components = new System.ComponentModel.Container ();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager (typeof (MainForm));
			lblChkInternet = new System.Windows.Forms.Label ();
			lblDnld = new System.Windows.Forms.Label ();
			lblChkInternetChk = new System.Windows.Forms.Label ();
			lblDnldChk = new System.Windows.Forms.Label ();
			processTimer = new System.Windows.Forms.Timer (components);
			lblChkDvcChk = new System.Windows.Forms.Label ();
			lblChkDvc = new System.Windows.Forms.Label ();
			lblUpdating = new System.Windows.Forms.Label ();
			lblUpdatingChk = new System.Windows.Forms.Label ();
			pbarUpdate = new System.Windows.Forms.ProgressBar ();
			lblProgressStatus = new System.Windows.Forms.Label ();
			pictureBox1 = new System.Windows.Forms.PictureBox ();
			((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit ();
			SuspendLayout ();
			// 
			// lblChkInternet
			// 
			lblChkInternet.AutoSize = true;
			lblChkInternet.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblChkInternet.Location = new System.Drawing.Point (225, 73);
			lblChkInternet.Margin = new System.Windows.Forms.Padding (3, 15, 3, 0);
			lblChkInternet.Name = "lblChkInternet";
			lblChkInternet.Size = new System.Drawing.Size (256, 24);
			lblChkInternet.TabIndex = 2;
			lblChkInternet.Text = "Checking Internet connection";
			lblChkInternet.Visible = false;
			// 
			// lblDnld
			// 
			lblDnld.AutoSize = true;
			lblDnld.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblDnld.Location = new System.Drawing.Point (225, 112);
			lblDnld.Margin = new System.Windows.Forms.Padding (3, 15, 3, 0);
			lblDnld.Name = "lblDnld";
			lblDnld.Size = new System.Drawing.Size (212, 24);
			lblDnld.TabIndex = 3;
			lblDnld.Text = "Downloading update file";
			lblDnld.Visible = false;
			// 
			// lblChkInternetChk
			// 
			lblChkInternetChk.AutoSize = true;
			lblChkInternetChk.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblChkInternetChk.ForeColor = System.Drawing.Color.LimeGreen;
			lblChkInternetChk.Location = new System.Drawing.Point (512, 73);
			lblChkInternetChk.Name = "lblChkInternetChk";
			lblChkInternetChk.Size = new System.Drawing.Size (22, 24);
			lblChkInternetChk.TabIndex = 4;
			lblChkInternetChk.Text = "✓";
			lblChkInternetChk.Visible = false;
			// 
			// lblDnldChk
			// 
			lblDnldChk.AutoSize = true;
			lblDnldChk.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblDnldChk.ForeColor = System.Drawing.Color.FromArgb (0, 192, 0);
			lblDnldChk.Location = new System.Drawing.Point (512, 112);
			lblDnldChk.Name = "lblDnldChk";
			lblDnldChk.Size = new System.Drawing.Size (22, 24);
			lblDnldChk.TabIndex = 5;
			lblDnldChk.Text = "✓";
			lblDnldChk.Visible = false;
			// 
			// processTimer
			// 
			processTimer.Tick += new System.EventHandler (processTimer_Tick);
			// 
			// lblChkDvcChk
			// 
			lblChkDvcChk.AutoSize = true;
			lblChkDvcChk.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblChkDvcChk.ForeColor = System.Drawing.Color.LimeGreen;
			lblChkDvcChk.Location = new System.Drawing.Point (512, 151);
			lblChkDvcChk.Name = "lblChkDvcChk";
			lblChkDvcChk.Size = new System.Drawing.Size (22, 24);
			lblChkDvcChk.TabIndex = 7;
			lblChkDvcChk.Text = "✓";
			lblChkDvcChk.Visible = false;
			// 
			// lblChkDvc
			// 
			lblChkDvc.AutoSize = true;
			lblChkDvc.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblChkDvc.Location = new System.Drawing.Point (225, 151);
			lblChkDvc.Margin = new System.Windows.Forms.Padding (3, 15, 3, 0);
			lblChkDvc.Name = "lblChkDvc";
			lblChkDvc.Size = new System.Drawing.Size (253, 24);
			lblChkDvc.TabIndex = 6;
			lblChkDvc.Text = "Checking WF-R2 connection";
			lblChkDvc.Visible = false;
			// 
			// lblUpdating
			// 
			lblUpdating.AutoSize = true;
			lblUpdating.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblUpdating.Location = new System.Drawing.Point (225, 190);
			lblUpdating.Margin = new System.Windows.Forms.Padding (3, 15, 3, 0);
			lblUpdating.Name = "lblUpdating";
			lblUpdating.Size = new System.Drawing.Size (146, 24);
			lblUpdating.TabIndex = 8;
			lblUpdating.Text = "Updating device";
			lblUpdating.Visible = false;
			// 
			// lblUpdatingChk
			// 
			lblUpdatingChk.AutoSize = true;
			lblUpdatingChk.Font = new System.Drawing.Font ("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblUpdatingChk.ForeColor = System.Drawing.Color.LimeGreen;
			lblUpdatingChk.Location = new System.Drawing.Point (512, 190);
			lblUpdatingChk.Name = "lblUpdatingChk";
			lblUpdatingChk.Size = new System.Drawing.Size (22, 24);
			lblUpdatingChk.TabIndex = 9;
			lblUpdatingChk.Text = "✓";
			lblUpdatingChk.Visible = false;
			// 
			// pbarUpdate
			// 
			pbarUpdate.Location = new System.Drawing.Point (271, 231);
			pbarUpdate.Maximum = 40;
			pbarUpdate.Name = "pbarUpdate";
			pbarUpdate.Size = new System.Drawing.Size (207, 17);
			pbarUpdate.TabIndex = 11;
			pbarUpdate.Visible = false;
			// 
			// lblProgressStatus
			// 
			lblProgressStatus.AutoSize = true;
			lblProgressStatus.Location = new System.Drawing.Point (268, 251);
			lblProgressStatus.Name = "lblProgressStatus";
			lblProgressStatus.Size = new System.Drawing.Size (35, 13);
			lblProgressStatus.TabIndex = 12;
			lblProgressStatus.Text = "label1";
			lblProgressStatus.Visible = false;
			// 
			// pictureBox1
			// 
			pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject ("pictureBox1.BackgroundImage")));
			pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			pictureBox1.Location = new System.Drawing.Point (30, 28);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new System.Drawing.Size (152, 340);
			pictureBox1.TabIndex = 1;
			pictureBox1.TabStop = false;
			// 
			// MainForm
			// 
			AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size (579, 395);
			Controls.Add (lblProgressStatus);
			Controls.Add (pbarUpdate);
			Controls.Add (lblUpdatingChk);
			Controls.Add (lblUpdating);
			Controls.Add (lblChkDvcChk);
			Controls.Add (lblChkDvc);
			Controls.Add (lblDnldChk);
			Controls.Add (lblChkInternetChk);
			Controls.Add (lblDnld);
			Controls.Add (lblChkInternet);
			Controls.Add (pictureBox1);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			Icon = ((System.Drawing.Icon)(resources.GetObject ("$this.Icon")));
			Margin = new System.Windows.Forms.Padding (2);
			MaximizeBox = false;
			Name = "MainForm";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "WF-R2 Update Tool";
			FormClosing += new System.Windows.Forms.FormClosingEventHandler (MainForm_FormClosing);
			((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit ();
			ResumeLayout (false);
			PerformLayout ();
			}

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
		private System.Windows.Forms.PictureBox pictureBox1;
		}
	}
