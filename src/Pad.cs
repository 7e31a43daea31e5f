using System.Runtime.InteropServices;

internal static class Pad
{
    /// <summary>
    /// Mirrors XINPUT_STATE: packet number, then button bits, triggers and stick axes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct State
    {
        public uint Packet;
        public ushort Buttons;
        public byte LT, RT;
        public short LX, LY, RX, RY;
    }

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetState(int user, out State state);

    // Buttons held on any connected pad, with the left stick past 16000
    // counting as the matching d-pad direction.
    public static int Buttons()
    {
        int bits = 0;
        // XInput serves pads 0 to 3. A nonzero result means that pad is not connected.
        for (int user = 0; user < 4; user++)
        {
            State state;
            if (XInputGetState(user, out state) != 0) continue;
            int mask = state.Buttons;
            // 0x1 to 0x8 are XInput's d-pad bits, up, down, left and right.
            if (state.LY > 16000) mask |= 0x1;      // up
            if (state.LY < -16000) mask |= 0x2;
            if (state.LX < -16000) mask |= 0x4;
            if (state.LX > 16000) mask |= 0x8;
            bits |= mask;
        }
        return bits;
    }
}
