/*
 * Runs a Windows Forms window that starts and stops the IERP server through IERPHelper, keeps its
 * four inputs in settings.jm, and checks for server updates on a timer. The constructor restores
 * the port, app type, database name and beta flag from the file, and StartServer writes them back
 * before starting the server; on success it also starts updateTimer. Each tick stops the timer,
 * asks UpdateService to download an update for the running version, and restarts the timer only
 * while IERPHelper reports Started, so Stop ends the cycle. UpdateService's static events are
 * bound in the constructor and unbound in Dispose, and separate buttons start and stop the Windows
 * service named by serviceName.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalmeZa.Launcher.Services;

namespace CalmeZa.Launcher
{
    public class Form1 : System.Windows.Forms.Form
    {
        public static string ExeDir = Path.GetDirectoryName(Program.exePath);
        public static string DatabaseName;
        /// <summary>
        /// The path is relative, so it resolves against the working directory, not ExeDir; the file
        /// holds four lines in order: port, app type, database name, beta flag.
        /// </summary>
        private const string SettingsPath = "settings.jm";
        private string serviceName = "IxsaRen" + Program.ider;

        public Form1()
        {
            InitializeComponent();
            if (File.Exists(SettingsPath))
            {
                var settings = File.ReadAllLines(SettingsPath);
                // The constructor throws if the file has fewer than four lines, if int.Parse or
                // bool.Parse can't read a value, or if the port is outside the designer's 1–65535
                // range.
                this.nudPort.Value = int.Parse(settings[0]);
                this.tbAppType.Text = settings[1];
                this.tbDatabaseName.Text = settings[2];
                // This runs after InitializeComponent has wired cbBeta_CheckedChanged, so a saved
                // True raises the event and sets UpdateService.IsBeta; a saved False leaves the
                // default unchanged and raises nothing.
                this.cbBeta.Checked = bool.Parse(settings[3]);
            }
            // The value is copied even when there is no settings file, so DatabaseName is then the
            // box's empty text.
            DatabaseName = this.tbDatabaseName.Text;
            UpdateService.ProgressChanged += UpdateService_ProgressChanged;
            UpdateService.UpdateAvailable += UpdateService_UpdateAvailable;
        }

        private async void Form1_Shown(object sender, EventArgs e)
        {
            if (Program.autostart)
                await StartServer();
        }

        private async void bStart_Click(object sender, EventArgs e)
        {
            await StartServer();
        }

        private async Task StartServer()
        {
            var port = (int)this.nudPort.Value;
            // The settings are saved before starting, so the entries persist even when the start
            // fails.
            File.WriteAllLines(SettingsPath, new[] { port.ToString(), this.tbAppType.Text, this.tbDatabaseName.Text, this.cbBeta.Checked.ToString() });
            DatabaseName = this.tbDatabaseName.Text;
            this.lStatus.Text = "Uruchamianie serwera...";
            IERPHelper.Instance.InitHttpClient(port);
            if (await IERPHelper.Instance.Start(port, this.tbAppType.Text, DatabaseName))
            {
                this.lStatus.Text = $"Serwer uruchomiony na porcie {port}.";
                // The first update check comes one minute after a successful start;
                // updateTimer_Tick then widens the interval.
                this.updateTimer.Interval = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                this.updateTimer.Start();
            }
            else
            {
                this.lStatus.Text = "Nie uruchomiono serwera.";
                MessageBox.Show($"Nie znaleziono IERP\\CalmeZa.exe w folderze {ExeDir}", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void bStop_Click(object sender, EventArgs e)
        {
            this.updateTimer.Stop();
            this.lStatus.Text = "Zatrzymywanie serwera...";
            await IERPHelper.Instance.Stop();
            IERPHelper.Instance.KillAllSubiektProcesses();
            this.lStatus.Text = "Serwer zatrzymany.";
        }

        private async void updateTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the check is awaited, so the WinForms timer can't raise
            // overlapping ticks during a slow check.
            this.updateTimer.Stop();
            try
            {
                await UpdateService.DlUpdateIfNeeded(await IERPHelper.Instance.GetCurrentVersion());
                // The interval is set only after a check succeeds; an exception keeps the old
                // interval, so until the first success the check retries every minute.
                this.updateTimer.Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                Logger.Log($"updateTimer_Tick\r\n{ex}");
            }
            if (IERPHelper.Instance.Started)
                this.updateTimer.Start();
        }

        private void cbBeta_CheckedChanged(object sender, EventArgs e)
        {
            UpdateService.IsBeta = this.cbBeta.Checked;
        }

        private void UpdateService_ProgressChanged(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage)
        {
            // BeginInvoke queues the update on the form's UI thread; a null percentage leaves the
            // bar unchanged, and the cast truncates, so 42.9 becomes 42.
            if (progressPercentage.HasValue)
                BeginInvoke(new Action(() => this.pbUpdate.Value = (int)progressPercentage.Value));
        }

        private void UpdateService_UpdateAvailable(object sender, PropertyChangedEventArgs e)
        {
            BeginInvoke(new Action(() => this.lUpdate.Text = "Pobrano aktualizację. Zrestartuj serwer (Zatrzymaj, potem Uruchom), żeby ją zainstalować."));
        }

        private void bServiceSettings_Click(object sender, EventArgs e)
        {
            using (var form = new ServiceSettingsForm())
                form.ShowDialog(this);
        }

        private void bStartService_Click(object sender, EventArgs e)
        {
            ServiceHelper.StartService(serviceName);
        }

        private void bStopService_Click(object sender, EventArgs e)
        {
            ServiceHelper.StopService(serviceName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Both handlers are unsubscribed on every Dispose call, because the static events
            // would otherwise keep referring to this form.
            UpdateService.ProgressChanged -= UpdateService_ProgressChanged;
            UpdateService.UpdateAvailable -= UpdateService_UpdateAvailable;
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
            this.label1 = new System.Windows.Forms.Label();
            this.nudPort = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.tbAppType = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbDatabaseName = new System.Windows.Forms.TextBox();
            this.cbBeta = new System.Windows.Forms.CheckBox();
            this.bStart = new System.Windows.Forms.Button();
            this.bStop = new System.Windows.Forms.Button();
            this.lStatus = new System.Windows.Forms.Label();
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.lUpdate = new System.Windows.Forms.Label();
            this.bServiceSettings = new System.Windows.Forms.Button();
            this.bStartService = new System.Windows.Forms.Button();
            this.bStopService = new System.Windows.Forms.Button();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(130, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Port:";
            // 
            // nudPort
            // 
            this.nudPort.Location = new System.Drawing.Point(148, 12);
            this.nudPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudPort.Name = "nudPort";
            this.nudPort.Size = new System.Drawing.Size(220, 20);
            this.nudPort.TabIndex = 1;
            this.nudPort.Value = new decimal(new int[] { 5000, 0, 0, 0 });
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(130, 20);
            this.label2.TabIndex = 2;
            this.label2.Text = "Typ aplikacji:";
            // 
            // tbAppType
            // 
            this.tbAppType.Location = new System.Drawing.Point(148, 38);
            this.tbAppType.Name = "tbAppType";
            this.tbAppType.Size = new System.Drawing.Size(220, 20);
            this.tbAppType.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 67);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(130, 20);
            this.label3.TabIndex = 4;
            this.label3.Text = "Nazwa bazy danych:";
            // 
            // tbDatabaseName
            // 
            this.tbDatabaseName.Location = new System.Drawing.Point(148, 64);
            this.tbDatabaseName.Name = "tbDatabaseName";
            this.tbDatabaseName.Size = new System.Drawing.Size(220, 20);
            this.tbDatabaseName.TabIndex = 5;
            // 
            // cbBeta
            // 
            this.cbBeta.Location = new System.Drawing.Point(148, 90);
            this.cbBeta.Name = "cbBeta";
            this.cbBeta.Size = new System.Drawing.Size(220, 20);
            this.cbBeta.TabIndex = 6;
            this.cbBeta.Text = "Beta";
            this.cbBeta.CheckedChanged += new System.EventHandler(this.cbBeta_CheckedChanged);
            // 
            // bStart
            // 
            this.bStart.BackColor = System.Drawing.Color.GreenYellow;
            this.bStart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bStart.Location = new System.Drawing.Point(64, 118);
            this.bStart.Name = "bStart";
            this.bStart.Size = new System.Drawing.Size(149, 38);
            this.bStart.TabIndex = 7;
            this.bStart.Text = "Uruchom";
            this.bStart.UseVisualStyleBackColor = false;
            this.bStart.Click += new System.EventHandler(this.bStart_Click);
            // 
            // bStop
            // 
            this.bStop.BackColor = System.Drawing.Color.OrangeRed;
            this.bStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.bStop.Location = new System.Drawing.Point(219, 118);
            this.bStop.Name = "bStop";
            this.bStop.Size = new System.Drawing.Size(149, 38);
            this.bStop.TabIndex = 8;
            this.bStop.Text = "Zatrzymaj";
            this.bStop.UseVisualStyleBackColor = false;
            this.bStop.Click += new System.EventHandler(this.bStop_Click);
            // 
            // lStatus
            // 
            this.lStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lStatus.Location = new System.Drawing.Point(12, 163);
            this.lStatus.Name = "lStatus";
            this.lStatus.Size = new System.Drawing.Size(414, 24);
            this.lStatus.TabIndex = 9;
            this.lStatus.Text = "Serwer zatrzymany.";
            this.lStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // pbUpdate
            // 
            this.pbUpdate.Location = new System.Drawing.Point(12, 192);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new System.Drawing.Size(414, 20);
            this.pbUpdate.TabIndex = 10;
            // 
            // lUpdate
            // 
            this.lUpdate.Location = new System.Drawing.Point(12, 217);
            this.lUpdate.Name = "lUpdate";
            this.lUpdate.Size = new System.Drawing.Size(414, 32);
            this.lUpdate.TabIndex = 11;
            this.lUpdate.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // bServiceSettings
            // 
            this.bServiceSettings.Location = new System.Drawing.Point(12, 256);
            this.bServiceSettings.Name = "bServiceSettings";
            this.bServiceSettings.Size = new System.Drawing.Size(134, 38);
            this.bServiceSettings.TabIndex = 12;
            this.bServiceSettings.Text = "Ustawienia usługi";
            this.bServiceSettings.Click += new System.EventHandler(this.bServiceSettings_Click);
            // 
            // bStartService
            // 
            this.bStartService.Location = new System.Drawing.Point(152, 256);
            this.bStartService.Name = "bStartService";
            this.bStartService.Size = new System.Drawing.Size(134, 38);
            this.bStartService.TabIndex = 13;
            this.bStartService.Text = "Uruchom usługę";
            this.bStartService.Click += new System.EventHandler(this.bStartService_Click);
            // 
            // bStopService
            // 
            this.bStopService.Location = new System.Drawing.Point(292, 256);
            this.bStopService.Name = "bStopService";
            this.bStopService.Size = new System.Drawing.Size(134, 38);
            this.bStopService.TabIndex = 14;
            this.bStopService.Text = "Zatrzymaj usługę";
            this.bStopService.Click += new System.EventHandler(this.bStopService_Click);
            // 
            // updateTimer
            // 
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(438, 306);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.nudPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbAppType);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbDatabaseName);
            this.Controls.Add(this.cbBeta);
            this.Controls.Add(this.bStart);
            this.Controls.Add(this.bStop);
            this.Controls.Add(this.lStatus);
            this.Controls.Add(this.pbUpdate);
            this.Controls.Add(this.lUpdate);
            this.Controls.Add(this.bServiceSettings);
            this.Controls.Add(this.bStartService);
            this.Controls.Add(this.bStopService);
            this.Name = "Form1";
            this.Text = "CalmeZa - uruchamianie serwera";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown nudPort;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbAppType;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbDatabaseName;
        private System.Windows.Forms.CheckBox cbBeta;
        private System.Windows.Forms.Button bStart;
        private System.Windows.Forms.Button bStop;
        private System.Windows.Forms.Label lStatus;
        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label lUpdate;
        private System.Windows.Forms.Button bServiceSettings;
        private System.Windows.Forms.Button bStartService;
        private System.Windows.Forms.Button bStopService;
        private System.Windows.Forms.Timer updateTimer;
    }
}
