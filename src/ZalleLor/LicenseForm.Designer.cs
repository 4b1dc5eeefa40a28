namespace ZalleLor
{
    partial class LicenseForm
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseForm));
			this.buttonStart = new System.Windows.Forms.Button();
			this.buttonLogOut = new System.Windows.Forms.Button();
			this.buttonAddVoucher = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.textBoxProductName = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.textBoxExpiresOn = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.labelProductName = new System.Windows.Forms.Label();
			this.textBoxLicenseTo = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.labelErrorText = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.label1 = new System.Windows.Forms.Label();
			this.comboBoxLicenseType = new System.Windows.Forms.ComboBox();
			this.buttonDetach = new System.Windows.Forms.Button();
			this.buttonShowLicensesPage = new System.Windows.Forms.Button();
			this.buttonUpdateLicense = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonStart
			// 
			resources.ApplyResources(this.buttonStart, "buttonStart");
			this.buttonStart.Name = "buttonStart";
			this.buttonStart.UseVisualStyleBackColor = true;
			this.buttonStart.Click += new System.EventHandler(this.buttonStartRender_Click);
			// 
			// buttonLogOut
			// 
			resources.ApplyResources(this.buttonLogOut, "buttonLogOut");
			this.buttonLogOut.Name = "buttonLogOut";
			this.buttonLogOut.UseVisualStyleBackColor = true;
			this.buttonLogOut.Click += new System.EventHandler(this.buttonLogout_Click);
			// 
			// buttonAddVoucher
			// 
			resources.ApplyResources(this.buttonAddVoucher, "buttonAddVoucher");
			this.buttonAddVoucher.Name = "buttonAddVoucher";
			this.buttonAddVoucher.UseVisualStyleBackColor = true;
			this.buttonAddVoucher.Click += new System.EventHandler(this.buttonAddVoucher_Click);
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// textBoxProductName
			// 
			resources.ApplyResources(this.textBoxProductName, "textBoxProductName");
			this.textBoxProductName.Name = "textBoxProductName";
			// 
			// label5
			// 
			resources.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			// 
			// textBoxExpiresOn
			// 
			resources.ApplyResources(this.textBoxExpiresOn, "textBoxExpiresOn");
			this.textBoxExpiresOn.Name = "textBoxExpiresOn";
			// 
			// label6
			// 
			resources.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			// 
			// labelProductName
			// 
			resources.ApplyResources(this.labelProductName, "labelProductName");
			this.labelProductName.Name = "labelProductName";
			// 
			// textBoxLicenseTo
			// 
			resources.ApplyResources(this.textBoxLicenseTo, "textBoxLicenseTo");
			this.textBoxLicenseTo.Name = "textBoxLicenseTo";
			// 
			// panel1
			// 
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.Controls.Add(this.labelErrorText);
			this.panel1.Name = "panel1";
			// 
			// labelErrorText
			// 
			resources.ApplyResources(this.labelErrorText, "labelErrorText");
			this.labelErrorText.BackColor = System.Drawing.Color.White;
			this.labelErrorText.ForeColor = System.Drawing.Color.Red;
			this.labelErrorText.Name = "labelErrorText";
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// comboBoxLicenseType
			// 
			resources.ApplyResources(this.comboBoxLicenseType, "comboBoxLicenseType");
			this.comboBoxLicenseType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxLicenseType.FormattingEnabled = true;
			this.comboBoxLicenseType.Name = "comboBoxLicenseType";
			this.comboBoxLicenseType.SelectedIndexChanged += new System.EventHandler(this.comboBoxLicenseType_SelectedIndexChanged);
			// 
			// buttonDetach
			// 
			resources.ApplyResources(this.buttonDetach, "buttonDetach");
			this.buttonDetach.Name = "buttonDetach";
			this.buttonDetach.UseVisualStyleBackColor = true;
			this.buttonDetach.Click += new System.EventHandler(this.buttonDetach_Click);
			// 
			// buttonShowLicensesPage
			// 
			resources.ApplyResources(this.buttonShowLicensesPage, "buttonShowLicensesPage");
			this.buttonShowLicensesPage.Name = "buttonShowLicensesPage";
			this.buttonShowLicensesPage.UseVisualStyleBackColor = true;
			this.buttonShowLicensesPage.Click += new System.EventHandler(this.buttonShowLicensesPage_Click);
			// 
			// buttonUpdateLicense
			// 
			resources.ApplyResources(this.buttonUpdateLicense, "buttonUpdateLicense");
			this.buttonUpdateLicense.Name = "buttonUpdateLicense";
			this.buttonUpdateLicense.UseVisualStyleBackColor = true;
			this.buttonUpdateLicense.Click += new System.EventHandler(this.buttonUpdateLicense_Click);
			// 
			// LicenseForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.buttonUpdateLicense);
			this.Controls.Add(this.buttonShowLicensesPage);
			this.Controls.Add(this.buttonDetach);
			this.Controls.Add(this.comboBoxLicenseType);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonLogOut);
			this.Controls.Add(this.buttonAddVoucher);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.buttonStart);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.labelProductName);
			this.Controls.Add(this.textBoxProductName);
			this.Controls.Add(this.textBoxLicenseTo);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.textBoxExpiresOn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseForm";
			this.ShowIcon = false;
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

        }
		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox textBoxProductName;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox textBoxExpiresOn;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label labelProductName;
		private System.Windows.Forms.TextBox textBoxLicenseTo;
		private System.Windows.Forms.Button buttonLogOut;
		private System.Windows.Forms.Button buttonAddVoucher;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboBoxLicenseType;
		private System.Windows.Forms.Button buttonDetach;
		private System.Windows.Forms.Label labelErrorText;
		private System.Windows.Forms.Button buttonShowLicensesPage;
		private System.Windows.Forms.Button buttonUpdateLicense;

        #endregion
    }
}
