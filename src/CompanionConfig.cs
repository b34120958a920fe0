/*
 * Holds the server address, pairing token and shortcut bindings, and stores them as XML under the
 * user's application-data folder. Load returns defaults when no file exists. Save writes the file
 * and also adds or removes the per-user Windows Run entry that starts the program at logon.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace TalkAppCompanion
{
    public class CompanionConfig
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkAppCompanion", "config.xml");

        public string ServerUrl { get; set; } = "";
        public string Token { get; set; } = "";
        /// <summary>
        /// By default only push-to-talk is enabled, bound to Mouse4.
        /// </summary>
        public bool PttEnabled { get; set; } = true;
        public bool PtmEnabled { get; set; }
        public bool MuteToggleEnabled { get; set; }
        public bool DeafenEnabled { get; set; }
        public bool RunOnStartup { get; set; }
        public string PttKey { get; set; } = "Mouse4";
        public string PtmKey { get; set; } = "Mouse5";
        public string MuteToggleKey { get; set; } = "M";
        public string DeafenKey { get; set; } = "D";

        public static CompanionConfig Load()
        {
            if (!File.Exists(FilePath))
            {
                return new CompanionConfig();
            }
            using (FileStream stream = File.OpenRead(FilePath))
            {
                // XmlSerializer builds the object with the default constructor, so properties
                // absent from the file keep the defaults above.
                return (CompanionConfig)new XmlSerializer(typeof(CompanionConfig)).Deserialize(stream);
            }
        }

        public void Save()
        {
            // Needed on the first save, before the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(CompanionConfig)).Serialize(stream, this);
            }

            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (RunOnStartup)
                {
                    // The path is quoted so that spaces in the install folder don't split the
                    // command.
                    run.SetValue("TalkAppCompanion", "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // False means no exception is thrown when the value is already absent.
                    run.DeleteValue("TalkAppCompanion", false);
                }
            }
        }
    }
}
