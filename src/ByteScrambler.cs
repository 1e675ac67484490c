/// <summary>
/// Rewrites Salt in place and returns that same array, XORing each byte with Data[1], with the
/// previous original Salt byte plus 3, and with a byte from a linear congruential generator seeded
/// from Data[0], Data[2] and a start value taken from Salt's length; Data needs at least three
/// bytes.
/// </summary>
internal static class ByteScrambler {
    public static byte[] Scramble(byte[] Data, byte[] Salt) {
        byte num1 = Data[1];
        int length = Salt.Length;
        byte num2 = (byte)unchecked((length + 11) ^ ((int)num1 + 7));
        uint num3 = (uint)((Data[0] | (int)Data[2] << 8) + ((int)num2 << 3));
        ushort num4 = 0;
        for (int index = 0; index < length; ++index) {
            if ((index & 1) == 0) {
                num3 = num3 * 214013U + 2531011U;
                num4 = (ushort)(num3 >> 16);
            }
            byte num5 = (byte)num4;
            num4 >>= 8;
            byte num6 = Salt[index];
            Salt[index] = (byte)((uint)num6 ^ (uint)num1 ^ ((uint)num2 + 3U) ^ (uint)num5);
            num2 = num6;
        }
        return Salt;
    }
}
