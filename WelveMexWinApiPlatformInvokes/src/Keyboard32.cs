namespace WelveMex.WinApi
{
    public static class Keyboard32
    {
        public static byte[] GetKeyboardState()
        {
            // GetKeyboardState writes 256 bytes, one per virtual-key code.
            var state = new byte[256];
            PlatformInvokes.User32.NativeMethods.GetKeyboardState(state);
            return state;
        }

        public static bool SetKeyboardState(byte[] state) => PlatformInvokes.User32.NativeMethods.SetKeyboardState(state);
    }
}
