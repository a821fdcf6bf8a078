/*
 * Dialog that shows whether the service named from this instance's ider is registered and lets the
 * user install or remove it through ServiceHelper. Each button runs the action, waits three
 * seconds and rereads the registration. Without admin rights the action only starts an elevated
 * copy of the launcher and returns before that copy finishes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalmeZa.Launcher
{
    public class ServiceSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Built from Program.ider when the form is created, so the form must be created after the
        /// identifier is loaded.
        /// </summary>
        private string serviceName = "IxsaRen" + Program.ider;
        public ServiceSettingsForm()
        {
            InitializeComponent();
            var serviceStatus = ServiceHelper.IsServiceRegistered(serviceName) ? "Zainstalowana" : "Nie zainstalowana";
            this.lServiceName.Text = $"Nazwa usługi: {serviceName} ({serviceStatus})";
        }
        private async void bInstall_Click(object sender, EventArgs e)
        {
            // Registers the current executable path, which the service entry runs with --service.
            ServiceHelper.InstallService(serviceName, Program.exePath);
            await Task.Delay(3000);
            var serviceStatus = ServiceHelper.IsServiceRegistered(serviceName) ? "Zainstalowana" : "Nie zainstalowana";
            this.lServiceName.Text = $"Nazwa usługi: {serviceName} ({serviceStatus})";
        }
        private async void bUninstall_Click(object sender, EventArgs e)
        {
            ServiceHelper.UninstallService(serviceName);
            await Task.Delay(3000);
            var serviceStatus = ServiceHelper.IsServiceRegistered(serviceName) ? "Zainstalowana" : "Nie zainstalowana";
            this.lServiceName.Text = $"Nazwa usługi: {serviceName} ({serviceStatus})";
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServiceSettingsForm));
            this.label4 = new System.Windows.Forms.Label();
            this.lServiceName = new System.Windows.Forms.Label();
            this.bUninstall = new System.Windows.Forms.Button();
            this.bInstall = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.25F);
            this.label4.Location = new System.Drawing.Point(12, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(414, 200);
            this.label4.TabIndex = 17;
            this.label4.Text = resources.GetString("label4.Text");
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lServiceName
            // 
            this.lServiceName.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lServiceName.Location = new System.Drawing.Point(12, 209);
            this.lServiceName.Name = "lServiceName";
            this.lServiceName.Size = new System.Drawing.Size(414, 38);
            this.lServiceName.TabIndex = 18;
            this.lServiceName.Text = "Nazwa usługi:";
            this.lServiceName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // bUninstall
            // 
            this.bUninstall.BackColor = System.Drawing.Color.OrangeRed;
            this.bUninstall.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bUninstall.Location = new System.Drawing.Point(64, 253);
            this.bUninstall.Name = "bUninstall";
            this.bUninstall.Size = new System.Drawing.Size(149, 38);
            this.bUninstall.TabIndex = 20;
            this.bUninstall.Text = "Usuń usługę";
            this.bUninstall.UseVisualStyleBackColor = false;
            this.bUninstall.Click += new System.EventHandler(this.bUninstall_Click);
            // 
            // bInstall
            // 
            this.bInstall.BackColor = System.Drawing.Color.GreenYellow;
            this.bInstall.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bInstall.Location = new System.Drawing.Point(219, 253);
            this.bInstall.Name = "bInstall";
            this.bInstall.Size = new System.Drawing.Size(149, 38);
            this.bInstall.TabIndex = 19;
            this.bInstall.Text = "Zainstaluj usługę";
            this.bInstall.UseVisualStyleBackColor = false;
            this.bInstall.Click += new System.EventHandler(this.bInstall_Click);
            // 
            // ServiceSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(438, 322);
            this.Controls.Add(this.bUninstall);
            this.Controls.Add(this.bInstall);
            this.Controls.Add(this.lServiceName);
            this.Controls.Add(this.label4);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ServiceSettingsForm";
            this.Text = "Ustawienia uruchamiania jako serwis";
            this.ResumeLayout(false);

        }

        #endregion
        /// <summary>
        /// Designer container; Dispose disposes it only when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lServiceName;
        private System.Windows.Forms.Button bUninstall;
        private System.Windows.Forms.Button bInstall;


    }

}
