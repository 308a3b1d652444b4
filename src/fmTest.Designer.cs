namespace SageLink
{
	partial class fmTest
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmTest));
            this.SageVersion = new System.Windows.Forms.ComboBox();
            this.TestButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // SageVersion
            // 
            this.SageVersion.FormattingEnabled = true;
            this.SageVersion.Items.AddRange(new object[] {
            "Sage 2009 (v15.0)",
            "Sage 2010 (v16.0)",
            "Sage 2011 (v17.0)"});
            this.SageVersion.Location = new System.Drawing.Point(29, 28);
            this.SageVersion.Name = "SageVersion";
            this.SageVersion.Size = new System.Drawing.Size(191, 21);
            this.SageVersion.TabIndex = 0;
            this.SageVersion.Text = "Select Sage version";
            // 
            // TestButton
            // 
            this.TestButton.Location = new System.Drawing.Point(29, 67);
            this.TestButton.Name = "TestButton";
            this.TestButton.Size = new System.Drawing.Size(191, 23);
            this.TestButton.TabIndex = 0;
            this.TestButton.Text = "Test";
            this.TestButton.UseVisualStyleBackColor = true;
            this.TestButton.Click += new System.EventHandler(this.TestButton_Click);
            // 
            // fmTest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(252, 119);
            this.Controls.Add(this.TestButton);
            this.Controls.Add(this.SageVersion);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "fmTest";
            this.Text = "EvdeVan Sage Interface";
            this.ResumeLayout(false);

		}

		#endregion

        private System.Windows.Forms.ComboBox SageVersion;
        private System.Windows.Forms.Button TestButton;
    }
}
