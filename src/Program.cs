/*
 * Loads saved settings and runs the tray context until it exits.
 */
using System;
using System.Windows.Forms;

namespace TalkAppCompanion
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new CompanionAppContext(CompanionConfig.Load()));
        }
    }
}
