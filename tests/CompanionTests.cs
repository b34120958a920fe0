/*
 * Drives the companion end to end against the stub server, which listens on a free loopback port
 * with pairing code 123456. Tests reach private fields and OnKey through reflection. They work the
 * settings form by control type, position and caption, so they depend on its layout. WaitFor pumps
 * messages while polling, because heartbeats and posts finish on background tasks. Saving writes
 * the real config file and the current user's Run registry key.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TalkAppCompanion
{
    public class CompanionTests
    {
        /// <summary>
        /// These must match the exact captions the settings form shows.
        /// </summary>
        private const string Green = "🟢 TalkApp ile Eşleşti & Tuşlar Aktif";
        private const string Grey = "⚪ TalkApp Bekleniyor (Tarayıcıyı Açın)";
        private const string SaveText = "💾 Kaydet & Arka Plana Küçült";

        private string url;
        private TalkAppServer server;

        public CompanionTests()
        {
            // xUnit creates a new instance for each test, so each test gets its own port and
            // server.
            int port = FreePort();
            url = "http://127.0.0.1:" + port;
            server = new TalkAppServer(port, "123456");
            server.Start();
        }

        [Fact]
        public void SaveStoresSettingsAndHidesWindow()
        {
            // Saving defaults clears any stored token, so the new context opens settings, which
            // the next assertion checks.
            new CompanionConfig().Save();
            CompanionAppContext context = new CompanionAppContext(CompanionConfig.Load());
            SettingsForm form = Field<SettingsForm>(context, "settingsForm");
            Assert.True(form.Visible);

            // The first two text boxes in control order are taken as server URL and code.
            TextBox[] texts = form.Controls.OfType<TextBox>().ToArray();
            texts[0].Text = url;
            texts[1].Text = "654321";
            GroupBox shortcuts = form.Controls.OfType<GroupBox>().Single();
            // The assertions below expect the last shortcut checkbox to be deafen and the first
            // combo box to be the push-to-talk key.
            shortcuts.Controls.OfType<CheckBox>().Last().Checked = true;
            shortcuts.Controls.OfType<ComboBox>().First().SelectedItem = "F5";
            CheckBox startup = form.Controls.OfType<CheckBox>().Single();
            startup.Checked = true;
            Click(form, SaveText);

            CompanionConfig saved = CompanionConfig.Load();
            Assert.Equal(url, saved.ServerUrl);
            Assert.Equal("654321", saved.Token);
            Assert.True(saved.DeafenEnabled);
            Assert.Equal("F5", saved.PttKey);
            Assert.False(form.Visible);
            // With RunOnStartup set, Save writes the Run value. Unchecking and saving again must
            // delete it.
            Assert.NotNull(RunValue());

            form.Show();
            startup.Checked = false;
            Click(form, SaveText);
            Assert.Null(RunValue());
        }

        [Fact]
        public void TrayMenuOpensSettingsAndExits()
        {
            CompanionAppContext context = new CompanionAppContext(CompanionConfig.Load());
            SettingsForm form = Field<SettingsForm>(context, "settingsForm");
            NotifyIcon tray = Field<NotifyIcon>(context, "trayIcon");
            bool ended = false;
            context.ThreadExit += (s, e) => ended = true;

            form.Hide();
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Ayarlar").PerformClick();
            Assert.True(form.Visible);
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Çıkış").PerformClick();
            // ExitThread runs ExitThreadCore, which disposes the form and hides the icon, and then
            // raises ThreadExit.
            Assert.True(ended);
            Assert.True(form.IsDisposed);
            Assert.False(tray.Visible);
        }

        [Fact]
        public void ConnectPairsOnlyWithTheRightCode()
        {
            // A fresh config has no token, so the constructor's heartbeat leaves the context
            // unpaired.
            CompanionAppContext context = new CompanionAppContext(new CompanionConfig());
            SettingsForm form = Field<SettingsForm>(context, "settingsForm");
            Connect(form, url, "123456", Green);
            Assert.True(context.IsPaired);
            // The stub answers paired=false for a wrong code, so the status turns grey.
            Connect(form, url, "000000", Grey);
            Assert.False(context.IsPaired);
            Connect(form, url, "123456", Green);
            // A port just freed has no listener. The post fails, and the catch marks the context
            // unpaired.
            Connect(form, "http://127.0.0.1:" + FreePort(), "123456", Grey);
            Assert.False(context.IsPaired);
        }

        [Fact]
        public void ShortcutKeysReachTalkApp()
        {
            CompanionAppContext context = new CompanionAppContext(KeyConfig());
            // OnKey ignores keys while unpaired, so the test waits for the constructor's heartbeat
            // to pair.
            WaitFor(() => context.IsPaired);
            PressKey(context, "Mouse4", true);
            PressKey(context, "Mouse4", false);
            PressKey(context, "M", true);
            // This second press of M without a release is dropped as a repeat. The next Mouse4
            // press counts, because the earlier release removed Mouse4 from the held set. That
            // gives four actions.
            PressKey(context, "M", true);
            PressKey(context, "Mouse4", true);
            WaitFor(() => server.Actions.Count >= 4);
            // The order holds because action posts are chained.
            Assert.Equal(new[] { "ptt pressed", "ptt released", "mute pressed", "ptt pressed" }, server.Actions);
        }

        [Fact]
        public void DisabledShortcutAndUnpairedContextSendNothing()
        {
            CompanionConfig config = KeyConfig();
            CompanionAppContext context = new CompanionAppContext(config);
            WaitFor(() => context.IsPaired);
            // Mouse5 is bound to push-to-mute, which is disabled here, so nothing is sent.
            PressKey(context, "Mouse5", true);
            config.Token = "000000";
            context.SendHeartbeat();
            WaitFor(() => !context.IsPaired);
            config.Token = "123456";
            // Sent while unpaired, so it is dropped, though Mouse4 is still recorded as held.
            PressKey(context, "Mouse4", true);
            context.SendHeartbeat();
            WaitFor(() => context.IsPaired);
            PressKey(context, "M", true);
            WaitFor(() => server.Actions.Count >= 1);
            // Chained posts arrive in order, so once the mute action lands, any earlier action
            // would already be queued ahead of it.
            Assert.Equal(new[] { "mute pressed" }, server.Actions);
        }

        private CompanionConfig KeyConfig()
        {
            return new CompanionConfig { ServerUrl = url, Token = "123456", PttEnabled = true, PttKey = "Mouse4", PtmEnabled = false, PtmKey = "Mouse5", MuteToggleEnabled = true, MuteToggleKey = "M" };
        }

        private static void Connect(SettingsForm form, string serverUrl, string code, string status)
        {
            TextBox[] texts = form.Controls.OfType<TextBox>().ToArray();
            texts[0].Text = serverUrl;
            texts[1].Text = code;
            Click(form, "🔄 Bağlan");
            // The status text is read from the last label inside the form's only panel.
            Label header = form.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Last();
            WaitFor(() => header.Text == status);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 500 polls of 20 ms, about ten seconds. The final assertion turns a timeout
            // into a failure.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        private static void Click(Form form, string text)
        {
            form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        private static void PressKey(CompanionAppContext context, string key, bool pressed)
        {
            // Calls the private handler directly in place of the operating system hook.
            typeof(CompanionAppContext).GetMethod("OnKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, new object[] { key, pressed });
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static object RunValue()
        {
            return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "TalkAppCompanion", null);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at once
            // so the stub can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
