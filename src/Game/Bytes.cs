/*
 * Writes and reads 16-bit, 32-bit and float values low byte first at offset o in a caller's
 * buffer. A float travels as its 32-bit pattern, so it comes back bit for bit. For example, W32 of
 * 0x11223344 stores 44 33 22 11.
 */
using System;

namespace LCF.Game;

/// <summary>Little-endian reads and writes into a byte buffer at an offset, for the spectator packets.</summary>
public static class Bytes
{
    public static void W16(byte[] b, int o, short v)
    {
        b[o] = (byte)v;
        b[o + 1] = (byte)(v >> 8);
    }

    public static void W32(byte[] b, int o, uint v)
    {
        for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> 8 * i);
    }

    public static void WF(byte[] b, int o, float v) => W32(b, o, BitConverter.ToUInt32(BitConverter.GetBytes(v), 0));

    public static short R16(byte[] b, int o) => (short)(b[o] | b[o + 1] << 8);

    public static uint R32(byte[] b, int o) => b[o] | (uint)b[o + 1] << 8 | (uint)b[o + 2] << 16 | (uint)b[o + 3] << 24;

    public static float RF(byte[] b, int o) => BitConverter.ToSingle(BitConverter.GetBytes(R32(b, o)), 0);
}
