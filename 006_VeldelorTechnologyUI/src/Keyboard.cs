/*
 * Reads the live state of a key through the user32 GetKeyState call and turns the raw result into
 * Down and Toggled flags. It also decodes the lParam of a keyboard window message into its repeat
 * count and previous-key-down bit.
 */
namespace Veldelor.Technology.UI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public abstract class Keyboard
    {
        [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true)]
        private static extern short GetKeyState(int keyCode);
        private static KeyStates GetKeyState(Keys key)
        {
            KeyStates states = KeyStates.None;
            var keyState = GetKeyState((int) key);
            // The high bit of the returned short is set while the key is physically held down.
            if ((keyState & 0x8000) == 0x8000)
            {
                states |= KeyStates.Down;
            }
            // The low bit is set when a toggle key such as Caps Lock is switched on.
            if ((keyState & 1) == 1)
            {
                states |= KeyStates.Toggled;
            }
            return states;
        }

        public static bool IsKeyDown(Keys key)
        {
            return ((GetKeyState(key) & KeyStates.Down) == KeyStates.Down);
        }

        public static bool IsKeyToggled(Keys key)
        {
            return ((GetKeyState(key) & KeyStates.Toggled) == KeyStates.Toggled);
        }

        public static int GetCount(long lParam)
        {
            // The repeat count sits in the low 16 bits of a key message's lParam.
            return (ushort) lParam;
        }

        public static bool WasKeyDown(long lParam)
        {
            // Bit 30 of a key message's lParam is set when the key was already down before this
            // message, as with auto-repeat.
            return ((lParam & 0x40000000L) == 0x40000000L);
        }

        [Flags]
        private enum KeyStates
        {
            None = 0,
            Down = 1,
            Toggled = 2
        }
    }
}
