/*
 * Runs the companion as a tray-only Windows Forms application. The constructor builds the tray
 * icon and its menu, starts a five-second heartbeat, installs a global key hook, and opens
 * settings when no token is stored. Each heartbeat posts the token to the server on a background
 * task and records whether the server reports a pairing. That pairing state gates key handling.
 * Key events are filtered for auto-repeat, mapped to actions, and posted one after another through
 * a chain of tasks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalkAppCompanion
{
    public class CompanionAppContext : ApplicationContext
    {
        private CompanionConfig config;
        private SettingsForm settingsForm;
        private NotifyIcon trayIcon;
        private Timer heartbeatTimer;
        private InputHook inputHook;
        private JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Keys currently held down. The set lets OnKey drop auto-repeated presses and releases
        /// that had no matching press.
        /// </summary>
        private HashSet<string> heldKeys = new HashSet<string>();
        /// <summary>
        /// Tail of the chain of action posts. Each new post continues from it, so posts leave one
        /// at a time in the order the keys were handled.
        /// </summary>
        private Task lastAction = Task.CompletedTask;

        public bool IsPaired { get; private set; }

        public CompanionAppContext(CompanionConfig config)
        {
            this.config = config;
            settingsForm = new SettingsForm(this, config);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.ContextMenuStrip = new ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Ayarlar", null, (s, e) => settingsForm.Show());
            trayIcon.ContextMenuStrip.Items.Add("Çıkış", null, (s, e) => ExitThread());
            trayIcon.DoubleClick += (s, e) => settingsForm.Show();
            trayIcon.Visible = true;

            heartbeatTimer = new Timer();
            heartbeatTimer.Interval = 5000;
            heartbeatTimer.Tick += (s, e) => SendHeartbeat();
            heartbeatTimer.Start();
            // One heartbeat goes out at once, so pairing state is known without waiting five
            // seconds for the first tick.
            SendHeartbeat();

            try
            {
                inputHook = new InputHook(OnKey);
            }
            catch (EntryPointNotFoundException)
            {
                // Windows kancası olmayan ortam (Mono): tuş yakalama dışında her şey çalışır
            }

            // With no token the companion cannot pair, so the settings window opens for the user
            // to enter one.
            if (string.IsNullOrEmpty(config.Token))
            {
                settingsForm.Show();
            }
        }

        public void SendHeartbeat()
        {
            // The post runs on a thread-pool task so the timer's UI thread does not wait on the
            // network.
            Task.Run(() =>
            {
                try
                {
                    Dictionary<string, object> reply = serializer.Deserialize<Dictionary<string, object>>(Post("/api/companion/heartbeat", new { token = config.Token }));
                    // Only a reply whose "paired" entry is boolean true counts. A missing entry, a
                    // reply that is not JSON, or a failed request throws into the catch and leaves
                    // the state unpaired.
                    IsPaired = true.Equals(reply["paired"]);
                }
                catch (Exception)
                {
                    IsPaired = false;
                }
                settingsForm.UpdateStatusLabel(IsPaired);
                trayIcon.Text = IsPaired ? "TalkApp Companion - Eşleşti" : "TalkApp Companion - Bekleniyor";
            });
        }

        private void OnKey(string key, bool pressed)
        {
            // Add returns false when the key is already held, and Remove returns false when it was
            // not held. Either case counts as repeated. Example: M down, M down: the second event
            // is dropped. The set is updated before the pairing check, so it stays correct while
            // unpaired.
            bool repeated = pressed ? !heldKeys.Add(key) : !heldKeys.Remove(key);
            if (repeated || !IsPaired) return;

            // Push-to-talk and push-to-mute send both press and release. Mute and deafen send only
            // on press. A key bound to several enabled shortcuts sends each of them.
            if (config.PttEnabled && key == config.PttKey) SendAction("ptt", pressed);
            if (config.PtmEnabled && key == config.PtmKey) SendAction("ptm", pressed);
            if (pressed && config.MuteToggleEnabled && key == config.MuteToggleKey) SendAction("mute", true);
            if (pressed && config.DeafenEnabled && key == config.DeafenKey) SendAction("deafen", true);
        }

        private void SendAction(string action, bool pressed)
        {
            object body = new { token = config.Token, action = action, pressed = pressed };
            // ContinueWith runs whether or not the previous post failed, so one failed post does
            // not stop later ones.
            lastAction = lastAction.ContinueWith(t => Post("/api/companion/action", body));
        }

        /// <summary>
        /// Serializes body as JSON, posts it to ServerUrl plus path, and returns the response text.
        /// WebClient throws on connection failure or an error status.
        /// </summary>
        private string Post(string path, object body)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(config.ServerUrl + path, serializer.Serialize(body));
            }
        }

        protected override void ExitThreadCore()
        {
            heartbeatTimer.Stop();
            inputHook?.Dispose();
            trayIcon.Visible = false;
            settingsForm.Dispose();
            base.ExitThreadCore();
        }
    }
}
