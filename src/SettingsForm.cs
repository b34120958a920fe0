/*
 * Shows a fixed-size settings dialog that copies the shared config's server address, pairing
 * token, four shortcut toggles with their keys and the startup flag into controls. The Connect
 * button saves only the address and token, then sends a heartbeat. The save button and any close
 * by the user both run SaveAndHide, which writes every field back, saves, sends a heartbeat and
 * hides the form rather than closing it, so the same instance can be shown again.
 * UpdateStatusLabel can be called from any thread to refresh the pairing indicator.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalkAppCompanion
{
    public class SettingsForm : Form
    {
        private CompanionAppContext context;
        private CompanionConfig config;

        private Label lblStatus;
        private TextBox txtServerUrl;
        private TextBox txtToken;
        private ComboBox cmbPttKey;
        private ComboBox cmbPtmKey;
        private ComboBox cmbMuteKey;
        private ComboBox cmbDeafenKey;
        private CheckBox chkPtt;
        private CheckBox chkPtm;
        private CheckBox chkMute;
        private CheckBox chkDeafen;
        private CheckBox chkStartup;
        private Button btnSave;
        private Button btnTest;

        public SettingsForm(CompanionAppContext context, CompanionConfig config)
        {
            this.context = context;
            this.config = config;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "TalkApp Companion - Oyun İçi Tuş Yakalama";
            this.Size = new Size(480, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.BackColor = Color.FromArgb(43, 45, 49);
            this.ForeColor = Color.FromArgb(219, 222, 225);
            this.Font = new Font("Segoe UI", 9.25F);
            this.ShowInTaskbar = true;

            // Üst Banner
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 70;
            pnlHeader.BackColor = Color.FromArgb(30, 31, 34);

            Label lblTitle = new Label();
            lblTitle.Text = "🎮 TalkApp Companion";
            lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.Location = new Point(16, 12);
            lblTitle.AutoSize = true;
            pnlHeader.Controls.Add(lblTitle);

            lblStatus = new Label();
            lblStatus.Text = context.IsPaired ? "🟢 TalkApp ile Eşleşti & Tuşlar Aktif" : "⚪ TalkApp Bekleniyor (Tarayıcıyı Açın)";
            lblStatus.Font = new Font("Segoe UI", 9F);
            lblStatus.ForeColor = context.IsPaired ? Color.FromArgb(87, 242, 135) : Color.FromArgb(180, 180, 180);
            lblStatus.Location = new Point(18, 38);
            lblStatus.AutoSize = true;
            lblStatus.UseMnemonic = false;
            pnlHeader.Controls.Add(lblStatus);

            this.Controls.Add(pnlHeader);

            int y = 84;

            // Sunucu Ayarları Alanı
            Label lblServerTitle = new Label();
            lblServerTitle.Text = "Sunucu Adresi (URL):";
            lblServerTitle.Location = new Point(16, y);
            lblServerTitle.AutoSize = true;
            this.Controls.Add(lblServerTitle);
            y += 22;

            txtServerUrl = new TextBox();
            txtServerUrl.Text = config.ServerUrl;
            txtServerUrl.Location = new Point(16, y);
            txtServerUrl.Size = new Size(432, 26);
            txtServerUrl.BackColor = Color.FromArgb(30, 31, 34);
            txtServerUrl.ForeColor = Color.White;
            txtServerUrl.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(txtServerUrl);
            y += 34;

            Label lblTokenTitle = new Label();
            lblTokenTitle.Text = "Eşleşme Kodu (TalkApp Ayarlar'dan Kopyalayın):";
            lblTokenTitle.Location = new Point(16, y);
            lblTokenTitle.AutoSize = true;
            this.Controls.Add(lblTokenTitle);
            y += 22;

            txtToken = new TextBox();
            txtToken.Text = config.Token;
            txtToken.Location = new Point(16, y);
            txtToken.Size = new Size(330, 26);
            txtToken.BackColor = Color.FromArgb(30, 31, 34);
            txtToken.ForeColor = Color.White;
            txtToken.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(txtToken);

            btnTest = new Button();
            btnTest.Text = "🔄 Bağlan";
            btnTest.Location = new Point(354, y - 1);
            btnTest.Size = new Size(94, 28);
            btnTest.BackColor = Color.FromArgb(88, 101, 242);
            btnTest.ForeColor = Color.White;
            btnTest.FlatStyle = FlatStyle.Flat;
            btnTest.FlatAppearance.BorderSize = 0;
            btnTest.Click += (s, e) =>
            {
                config.ServerUrl = txtServerUrl.Text.Trim();
                config.Token = txtToken.Text.Trim();
                config.Save();
                context.SendHeartbeat(); // Sunucuya heartbeat gönder
            };
            this.Controls.Add(btnTest);
            y += 42;

            // Global Kısayollar Paneli (GroupBox)
            GroupBox gbShortcuts = new GroupBox();
            gbShortcuts.Text = "⌨\uFE0F Oyun İçi Kısayol Tuşları (Mouse 4/5 ve Klavye)";
            gbShortcuts.Location = new Point(16, y);
            gbShortcuts.Size = new Size(432, 180);
            gbShortcuts.ForeColor = Color.FromArgb(219, 222, 225);

            int gy = 26;

            // PTT
            chkPtt = new CheckBox();
            chkPtt.Text = "🗣\uFE0F Bas-Konuş (PTT):";
            chkPtt.Checked = config.PttEnabled;
            chkPtt.Location = new Point(16, gy);
            chkPtt.Size = new Size(200, 24);
            gbShortcuts.Controls.Add(chkPtt);

            cmbPttKey = CreateKeyCombo(config.PttKey);
            cmbPttKey.Location = new Point(230, gy);
            gbShortcuts.Controls.Add(cmbPttKey);
            gy += 34;

            // PTM
            chkPtm = new CheckBox();
            chkPtm.Text = "🤫 Bas-Sustur (PTM):";
            chkPtm.Checked = config.PtmEnabled;
            chkPtm.Location = new Point(16, gy);
            chkPtm.Size = new Size(200, 24);
            gbShortcuts.Controls.Add(chkPtm);

            cmbPtmKey = CreateKeyCombo(config.PtmKey);
            cmbPtmKey.Location = new Point(230, gy);
            gbShortcuts.Controls.Add(cmbPtmKey);
            gy += 34;

            // Mikrofon Aç/Kapat
            chkMute = new CheckBox();
            chkMute.Text = "🔇 Mikrofon Aç/Kapat:";
            chkMute.Checked = config.MuteToggleEnabled;
            chkMute.Location = new Point(16, gy);
            chkMute.Size = new Size(200, 24);
            gbShortcuts.Controls.Add(chkMute);

            cmbMuteKey = CreateKeyCombo(config.MuteToggleKey);
            cmbMuteKey.Location = new Point(230, gy);
            gbShortcuts.Controls.Add(cmbMuteKey);
            gy += 34;

            // Kulaklık Aç/Kapat
            chkDeafen = new CheckBox();
            chkDeafen.Text = "🎧 Kulaklık Kapat ('D'):";
            chkDeafen.Checked = config.DeafenEnabled;
            chkDeafen.Location = new Point(16, gy);
            chkDeafen.Size = new Size(200, 24);
            gbShortcuts.Controls.Add(chkDeafen);

            cmbDeafenKey = CreateKeyCombo(config.DeafenKey);
            cmbDeafenKey.Location = new Point(230, gy);
            gbShortcuts.Controls.Add(cmbDeafenKey);

            this.Controls.Add(gbShortcuts);
            y += 194;

            // Otomatik Başlatma
            chkStartup = new CheckBox();
            chkStartup.Text = "🚀 Bilgisayar açıldığında TalkApp Companion'ı otomatik başlat";
            chkStartup.Checked = config.RunOnStartup;
            chkStartup.Location = new Point(20, y);
            chkStartup.Size = new Size(428, 24);
            this.Controls.Add(chkStartup);
            y += 36;

            // Kaydet Butonu
            btnSave = new Button();
            btnSave.Text = "💾 Kaydet & Arka Plana Küçült";
            btnSave.Location = new Point(16, y);
            btnSave.Size = new Size(432, 38);
            btnSave.BackColor = Color.FromArgb(88, 101, 242);
            btnSave.ForeColor = Color.White;
            btnSave.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.UseMnemonic = false;
            btnSave.Click += (s, e) =>
            {
                SaveAndHide();
            };
            this.Controls.Add(btnSave);

            this.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    SaveAndHide();
                }
            };
        }

        /// <summary>
        /// Fills a drop-down-only list with fixed key names and selects the stored name by exact,
        /// case-insensitive match. An unknown name such as "F13" falls back to the first item,
        /// "Mouse4", which the next save then writes into the config.
        /// </summary>
        private ComboBox CreateKeyCombo(string selectedKey)
        {
            ComboBox cmb = new ComboBox();
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.BackColor = Color.FromArgb(30, 31, 34);
            cmb.ForeColor = Color.White;
            cmb.Width = 180;
            string[] keys = new string[] {
                "Mouse4", "Mouse5", "Space", "CapsLock", "Tab", "V", "M", "D", "C", "X", "Z", "B", "N", "T", "Y", "G", "H",
                "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
                "NumPad0", "NumPad1", "NumPad2", "NumPad3", "NumPad4", "NumPad5", "Ctrl", "Alt", "Shift"
            };
            foreach (string k in keys)
            {
                cmb.Items.Add(k);
            }

            int index = cmb.FindStringExact(selectedKey);
            if (index >= 0) cmb.SelectedIndex = index;
            else if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
            return cmb;
        }

        public void UpdateStatusLabel(bool paired)
        {
            if (lblStatus != null && !lblStatus.IsDisposed)
            {
                // When called off the UI thread, Invoke reruns this method on the owning thread
                // and waits for it to finish.
                if (lblStatus.InvokeRequired)
                {
                    lblStatus.Invoke(new Action(() => UpdateStatusLabel(paired)));
                    return;
                }
                lblStatus.Text = paired ? "🟢 TalkApp ile Eşleşti & Tuşlar Aktif" : "⚪ TalkApp Bekleniyor (Tarayıcıyı Açın)";
                lblStatus.ForeColor = paired ? Color.FromArgb(87, 242, 135) : Color.FromArgb(180, 180, 180);
            }
        }

        /// <summary>
        /// The null checks on the combo boxes keep the current config key when nothing is selected.
        /// </summary>
        private void SaveAndHide()
        {
            config.ServerUrl = txtServerUrl.Text.Trim();
            config.Token = txtToken.Text.Trim();

            config.PttEnabled = chkPtt.Checked;
            config.PtmEnabled = chkPtm.Checked;
            config.MuteToggleEnabled = chkMute.Checked;
            config.DeafenEnabled = chkDeafen.Checked;
            config.RunOnStartup = chkStartup.Checked;

            if (cmbPttKey.SelectedItem != null) config.PttKey = cmbPttKey.SelectedItem.ToString();
            if (cmbPtmKey.SelectedItem != null) config.PtmKey = cmbPtmKey.SelectedItem.ToString();
            if (cmbMuteKey.SelectedItem != null) config.MuteToggleKey = cmbMuteKey.SelectedItem.ToString();
            if (cmbDeafenKey.SelectedItem != null) config.DeafenKey = cmbDeafenKey.SelectedItem.ToString();

            config.Save();
            context.SendHeartbeat();

            // Hiding rather than disposing keeps the controls alive, so the form can be reopened
            // with its current state.
            this.Hide();
        }
    }
}
