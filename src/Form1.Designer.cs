namespace VirusCheck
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
            this.btnRemoveIisVirus = new System.Windows.Forms.Button();
            this.btnInstallUrlRewrite = new System.Windows.Forms.Button();
            this.btnAddTelerikRule = new System.Windows.Forms.Button();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnRemoveIisVirus
            // 
            this.btnRemoveIisVirus.Location = new System.Drawing.Point(12, 12);
            this.btnRemoveIisVirus.Name = "btnRemoveIisVirus";
            this.btnRemoveIisVirus.Size = new System.Drawing.Size(150, 30);
            this.btnRemoveIisVirus.TabIndex = 0;
            this.btnRemoveIisVirus.Text = "Remove IIS virus";
            this.btnRemoveIisVirus.UseVisualStyleBackColor = true;
            this.btnRemoveIisVirus.Click += new System.EventHandler(this.btnRemoveIisVirus_Click);
            // 
            // btnInstallUrlRewrite
            // 
            this.btnInstallUrlRewrite.Location = new System.Drawing.Point(168, 12);
            this.btnInstallUrlRewrite.Name = "btnInstallUrlRewrite";
            this.btnInstallUrlRewrite.Size = new System.Drawing.Size(150, 30);
            this.btnInstallUrlRewrite.TabIndex = 1;
            this.btnInstallUrlRewrite.Text = "Install URL Rewrite";
            this.btnInstallUrlRewrite.UseVisualStyleBackColor = true;
            this.btnInstallUrlRewrite.Click += new System.EventHandler(this.btnInstallUrlRewrite_Click);
            // 
            // btnAddTelerikRule
            // 
            this.btnAddTelerikRule.Location = new System.Drawing.Point(324, 12);
            this.btnAddTelerikRule.Name = "btnAddTelerikRule";
            this.btnAddTelerikRule.Size = new System.Drawing.Size(150, 30);
            this.btnAddTelerikRule.TabIndex = 2;
            this.btnAddTelerikRule.Text = "Add Telerik rule";
            this.btnAddTelerikRule.UseVisualStyleBackColor = true;
            this.btnAddTelerikRule.Click += new System.EventHandler(this.btnAddTelerikRule_Click);
            // 
            // txtLog
            // 
            this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLog.Location = new System.Drawing.Point(12, 48);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(760, 390);
            this.txtLog.TabIndex = 3;
            this.txtLog.WordWrap = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 450);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnAddTelerikRule);
            this.Controls.Add(this.btnInstallUrlRewrite);
            this.Controls.Add(this.btnRemoveIisVirus);
            this.Name = "Form1";
            this.Text = "VirusCheck";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnRemoveIisVirus;
        private System.Windows.Forms.Button btnInstallUrlRewrite;
        private System.Windows.Forms.Button btnAddTelerikRule;
        private System.Windows.Forms.TextBox txtLog;
    }
}
