namespace MiniMeFirmwareTool
{
  partial class Form1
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

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.InstallButton = new System.Windows.Forms.Button();
      this.QuitButton = new System.Windows.Forms.Button();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.SuspendLayout();
      // 
      // textBox1
      // 
      this.textBox1.Location = new System.Drawing.Point(4, 3);
      this.textBox1.Multiline = true;
      this.textBox1.Name = "textBox1";
      this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.textBox1.Size = new System.Drawing.Size(233, 236);
      this.textBox1.TabIndex = 0;
      // 
      // InstallButton
      // 
      this.InstallButton.Location = new System.Drawing.Point(20, 271);
      this.InstallButton.Name = "InstallButton";
      this.InstallButton.Size = new System.Drawing.Size(72, 20);
      this.InstallButton.TabIndex = 1;
      this.InstallButton.Text = "Install";
      this.InstallButton.Click += new System.EventHandler(this.InstallButton_Click);
      // 
      // QuitButton
      // 
      this.QuitButton.Location = new System.Drawing.Point(165, 271);
      this.QuitButton.Name = "QuitButton";
      this.QuitButton.Size = new System.Drawing.Size(72, 20);
      this.QuitButton.TabIndex = 2;
      this.QuitButton.Text = "Quit";
      this.QuitButton.Click += new System.EventHandler(this.QuitButton_Click);
      // 
      // progressBar1
      // 
      this.progressBar1.Location = new System.Drawing.Point(4, 245);
      this.progressBar1.Maximum = 10000;
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(233, 20);
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoScroll = true;
      this.ClientSize = new System.Drawing.Size(240, 294);
      this.Controls.Add(this.progressBar1);
      this.Controls.Add(this.QuitButton);
      this.Controls.Add(this.InstallButton);
      this.Controls.Add(this.textBox1);
      this.Name = "Form1";
      this.Text = "Laser Rangefinder Updater";
      this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.TextBox textBox1;
    private System.Windows.Forms.Button InstallButton;
    private System.Windows.Forms.Button QuitButton;
    private System.Windows.Forms.ProgressBar progressBar1;
  }
}
