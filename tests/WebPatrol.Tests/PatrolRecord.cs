using System;

/// <summary>
/// Builds the 174-byte record a meter stores: a 24-byte header (finger flag, person number,
/// person card, device index, spot card, time) and fifteen 10-byte check items.
/// </summary>
static class PatrolRecord
{
    public static byte[] Build(uint spot, uint person, int[] time, params byte[][] items)
    {
        byte[] r = new byte[174];
        PutUInt(r, 6, person);
        PutUInt(r, 14, spot);
        r[18] = (byte)(time[0] - 2000);
        for (int i = 1; i < 6; i++)
            r[18 + i] = (byte)time[i];
        for (int i = 0; i < items.Length; i++)
            Array.Copy(items[i], 0, r, 24 + i * 10, 10);
        return r;
    }

    public static byte[] Numeric(int nameIndex, double value)
    {
        byte[] item = new byte[10];
        int whole = (int)Math.Truncate(value);
        int fraction = (int)Math.Round(Math.Abs(value - whole) * 10000);
        item[2] = (byte)(nameIndex >> 8);
        item[3] = (byte)nameIndex;
        PutUInt(item, 4, (uint)(value < 0 && whole == 0 ? int.MinValue : whole));
        item[8] = (byte)(fraction >> 8);
        item[9] = (byte)fraction;
        return item;
    }

    public static byte[] Logic(int nameIndex, byte value)
    {
        return new byte[] { 0, 1, (byte)(nameIndex >> 8), (byte)nameIndex, value, 0, 0, 0, 0, 0 };
    }

    public static void PutUInt(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }
}
