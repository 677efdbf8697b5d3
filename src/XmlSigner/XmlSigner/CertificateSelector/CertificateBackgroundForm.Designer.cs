namespace XmlSigner
{
    partial class CertificateBackgroundForm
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
            this.documentPanel = new System.Windows.Forms.Panel();
            this.documentTextBox = new System.Windows.Forms.TextBox();
            this.documentLabel = new System.Windows.Forms.Label();
            this.certificatesPanel = new System.Windows.Forms.Panel();
            this.certificatesListView = new System.Windows.Forms.ListView();
            this.subjectColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.issuerColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.notAfterColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.certificatesLabel = new System.Windows.Forms.Label();
            this.buttonsPanel = new System.Windows.Forms.Panel();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.documentPanel.SuspendLayout();
            this.certificatesPanel.SuspendLayout();
            this.buttonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // documentPanel
            // 
            this.documentPanel.Controls.Add(this.documentTextBox);
            this.documentPanel.Controls.Add(this.documentLabel);
            this.documentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.documentPanel.Location = new System.Drawing.Point(0, 0);
            this.documentPanel.Name = "documentPanel";
            this.documentPanel.Padding = new System.Windows.Forms.Padding(8, 8, 8, 0);
            this.documentPanel.Size = new System.Drawing.Size(684, 281);
            this.documentPanel.TabIndex = 0;
            // 
            // documentTextBox
            // 
            this.documentTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.documentTextBox.Font = new System.Drawing.Font("Courier New", 9F);
            this.documentTextBox.Location = new System.Drawing.Point(8, 28);
            this.documentTextBox.Multiline = true;
            this.documentTextBox.Name = "documentTextBox";
            this.documentTextBox.ReadOnly = true;
            this.documentTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.documentTextBox.Size = new System.Drawing.Size(668, 253);
            this.documentTextBox.TabIndex = 1;
            this.documentTextBox.WordWrap = false;
            // 
            // documentLabel
            // 
            this.documentLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.documentLabel.Location = new System.Drawing.Point(8, 8);
            this.documentLabel.Name = "documentLabel";
            this.documentLabel.Size = new System.Drawing.Size(668, 20);
            this.documentLabel.TabIndex = 0;
            this.documentLabel.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_Document;
            // 
            // certificatesPanel
            // 
            this.certificatesPanel.Controls.Add(this.certificatesListView);
            this.certificatesPanel.Controls.Add(this.certificatesLabel);
            this.certificatesPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.certificatesPanel.Location = new System.Drawing.Point(0, 281);
            this.certificatesPanel.Name = "certificatesPanel";
            this.certificatesPanel.Padding = new System.Windows.Forms.Padding(8, 8, 8, 0);
            this.certificatesPanel.Size = new System.Drawing.Size(684, 180);
            this.certificatesPanel.TabIndex = 1;
            // 
            // certificatesListView
            // 
            this.certificatesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.subjectColumnHeader,
            this.issuerColumnHeader,
            this.notAfterColumnHeader});
            this.certificatesListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.certificatesListView.FullRowSelect = true;
            this.certificatesListView.HideSelection = false;
            this.certificatesListView.Location = new System.Drawing.Point(8, 28);
            this.certificatesListView.MultiSelect = false;
            this.certificatesListView.Name = "certificatesListView";
            this.certificatesListView.Size = new System.Drawing.Size(668, 152);
            this.certificatesListView.TabIndex = 1;
            this.certificatesListView.UseCompatibleStateImageBehavior = false;
            this.certificatesListView.View = System.Windows.Forms.View.Details;
            // 
            // subjectColumnHeader
            // 
            this.subjectColumnHeader.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_Subject;
            this.subjectColumnHeader.Width = 260;
            // 
            // issuerColumnHeader
            // 
            this.issuerColumnHeader.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_Issuer;
            this.issuerColumnHeader.Width = 260;
            // 
            // notAfterColumnHeader
            // 
            this.notAfterColumnHeader.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_NotAfter;
            this.notAfterColumnHeader.Width = 120;
            // 
            // certificatesLabel
            // 
            this.certificatesLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.certificatesLabel.Location = new System.Drawing.Point(8, 8);
            this.certificatesLabel.Name = "certificatesLabel";
            this.certificatesLabel.Size = new System.Drawing.Size(668, 20);
            this.certificatesLabel.TabIndex = 0;
            this.certificatesLabel.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_Certificate;
            // 
            // buttonsPanel
            // 
            this.buttonsPanel.Controls.Add(this.okButton);
            this.buttonsPanel.Controls.Add(this.cancelButton);
            this.buttonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonsPanel.Location = new System.Drawing.Point(0, 461);
            this.buttonsPanel.Name = "buttonsPanel";
            this.buttonsPanel.Size = new System.Drawing.Size(684, 44);
            this.buttonsPanel.TabIndex = 2;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(496, 10);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(85, 25);
            this.okButton.TabIndex = 0;
            this.okButton.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_OK;
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(591, 10);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(85, 25);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = global::XmlSigner.Properties.Resources.CertificateBackgroundForm_Cancel;
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // CertificateBackgroundForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(684, 505);
            this.Controls.Add(this.documentPanel);
            this.Controls.Add(this.certificatesPanel);
            this.Controls.Add(this.buttonsPanel);
            this.MinimizeBox = false;
            this.Name = "CertificateBackgroundForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.CertificateBackgroundForm_Load);
            this.documentPanel.ResumeLayout(false);
            this.documentPanel.PerformLayout();
            this.certificatesPanel.ResumeLayout(false);
            this.buttonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel documentPanel;
        private System.Windows.Forms.TextBox documentTextBox;
        private System.Windows.Forms.Label documentLabel;
        private System.Windows.Forms.Panel certificatesPanel;
        private System.Windows.Forms.ListView certificatesListView;
        private System.Windows.Forms.ColumnHeader subjectColumnHeader;
        private System.Windows.Forms.ColumnHeader issuerColumnHeader;
        private System.Windows.Forms.ColumnHeader notAfterColumnHeader;
        private System.Windows.Forms.Label certificatesLabel;
        private System.Windows.Forms.Panel buttonsPanel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
