namespace VideoDisplay
{
    partial class VideoDisplay
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // VideoDisplay
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlText;
            this.Name = "VideoDisplay";
            this.Size = new System.Drawing.Size(310, 258);
            this.Load += new System.EventHandler(this.VideoDisplay_Load);
            this.SizeChanged += new System.EventHandler(this.VideoDisplay_SizeChanged);
            this.Click += new System.EventHandler(this.VideoDisplay_Click);
            this.DoubleClick += new System.EventHandler(this.VideoDisplay_DoubleClick);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.VideoDisplay_KeyPress);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.VideoDisplay_MouseMove);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
