using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalkAppCompanion
{
    /// <summary>
    /// Global low-level keyboard and mouse hooks. They report each key or side button as a name and
    /// a down/up flag.
    /// </summary>
    public class InputHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WH_MOUSE_LL = 14;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_XBUTTONDOWN = 0x020B;
        private const int WM_XBUTTONUP = 0x020C;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        private Action<string, bool> keyChanged;
        private HookProc keyboardProc;
        private HookProc mouseProc;
        private IntPtr keyboardHook;
        private IntPtr mouseHook;

        public InputHook(Action<string, bool> keyChanged)
        {
            this.keyChanged = keyChanged;
            // The delegates are kept in fields so the garbage collector cannot free them while
            // user32 still calls them.
            this.keyboardProc = OnKeyboard;
            this.mouseProc = OnMouse;
            IntPtr module = Marshal.GetHINSTANCE(typeof(InputHook).Module);
            // Thread id 0 makes the hooks global. Their callbacks run through the message loop of
            // the thread that installed them.
            keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, module, 0);
            mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
        }

        private IntPtr OnKeyboard(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // With a negative nCode the message must only be passed on.
            if (nCode >= 0)
            {
                int message = wParam.ToInt32();
                // The first int of KBDLLHOOKSTRUCT is the virtual key code. Every message except a
                // key-up counts as pressed.
                keyChanged(KeyName((Keys)Marshal.ReadInt32(lParam)), message != WM_KEYUP && message != WM_SYSKEYUP);
            }
            // Always chained on, so the hook never swallows input.
            return CallNextHookEx(keyboardHook, nCode, wParam, lParam);
        }

        private IntPtr OnMouse(int nCode, IntPtr wParam, IntPtr lParam)
        {
            int message = wParam.ToInt32();
            // mouseData comes after the 8-byte POINT in MSLLHOOKSTRUCT, hence offset 8.
            if (nCode >= 0 && (message == WM_XBUTTONDOWN || message == WM_XBUTTONUP))
            {
                // MSLLHOOKSTRUCT.mouseData üst sözcüğü: 1 = XBUTTON1, 2 = XBUTTON2
                int button = Marshal.ReadInt32(lParam, 8) >> 16;
                // Any button value other than 1 is reported as Mouse5.
                keyChanged(button == 1 ? "Mouse4" : "Mouse5", message == WM_XBUTTONDOWN);
            }
            return CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        private static string KeyName(Keys key)
        {
            switch (key)
            {
                // Left and right modifiers share one name, so a "Ctrl" setting matches either
                // side.
                case Keys.LControlKey:
                case Keys.RControlKey:
                    return "Ctrl";
                case Keys.LMenu:
                case Keys.RMenu:
                    return "Alt";
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    return "Shift";
                // CapsLock and Capital are the same Keys value, so ToString could give either
                // name.
                case Keys.CapsLock:
                    return "CapsLock";
                default:
                    return key.ToString();
            }
        }

        public void Dispose()
        {
            UnhookWindowsHookEx(keyboardHook);
            UnhookWindowsHookEx(mouseHook);
        }
    }
}
