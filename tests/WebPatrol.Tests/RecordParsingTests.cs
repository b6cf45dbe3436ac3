/*
 * Checks how CPatrolData, CPatrolDataEx and GetTerminalDataEventArgs decode bytes built by
 * PatrolRecord and TerminalFrame: the cards, time and items of a good record, the finger flag, and
 * the results for short input, impossible dates and malformed terminal replies.
 */
using System;
using System.Linq;
using Comm6091;
using Xunit;

public class RecordParsingTests
{
    static readonly int[] Time = { 2024, 5, 6, 7, 8, 9 };

    /// <summary>
    /// Spot 0x12C and person 0x1F4 read back as 300 and 500. -3.25 is written as whole part -3 with
    /// fraction 2500. -0.5 is written as whole part int.MinValue with fraction 5000, because a
    /// whole part of 0 can't carry the sign.
    /// </summary>
    static byte[] Sample()
    {
        return PatrolRecord.Build(0x12C, 0x1F4, Time,
            PatrolRecord.Numeric(1, 12.3456), PatrolRecord.Numeric(2, -3.25),
            PatrolRecord.Numeric(3, -0.5), PatrolRecord.Logic(4, 1));
    }

    [Fact]
    public void PatrolDataReadsCardsTimeAndItems()
    {
        CPatrolData d = new CPatrolData(Sample());
        Assert.Equal(0, d.Result);
        Assert.False(d.isFingerCheck);
        Assert.Equal(300u, d.SpotCard);
        Assert.Equal(500u, d.PersonCard);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), d.PatrolTime);
        Assert.Equal(12.3456, d.ItemData[0].Value, 6);
        Assert.Equal(-3.25, d.ItemData[1].Value, 6);
        Assert.Equal(-0.5, d.ItemData[2].Value, 6);
        Assert.False(d.ItemData[2].isLogicItem);
        Assert.True(d.ItemData[3].isLogicItem);
        Assert.Equal(4, d.ItemData[3].ItemNameIndex);
        Assert.Equal(1, d.ItemData[3].Value);
    }

    [Fact]
    public void PatrolDataFromFingerprintTakesPersonNumberAndAgentBit()
    {
        byte[] r = Sample();
        // Byte 1 is the finger flag and byte 3 the person number. With the flag set to 3, the card
        // comes from the person number instead of bytes 6 to 9, and isAgent reads as 2.
        r[1] = 3;
        r[3] = 7;
        CPatrolData d = new CPatrolData(r);
        Assert.True(d.isFingerCheck);
        Assert.Equal(2, d.isAgent);
        Assert.Equal(7u, d.PersonCard);
    }

    [Fact]
    public void PatrolDataRejectsShortDataAndImpossibleDates()
    {
        // One byte under the 174-byte length gives -1, and a null array leaves the items unset.
        Assert.Equal(-1, new CPatrolData(new byte[173]).Result);
        Assert.Null(new CPatrolData(null).ItemData[0]);

        CPatrolData d = new CPatrolData(PatrolRecord.Build(1, 2, new[] { 2024, 2, 30, 7, 8, 9 }));
        Assert.Equal(-2, d.Result);
        Assert.Equal("Patrol time is error, the origin date is:2024-2-30 7:8:9", d.Description);
    }

    [Fact]
    public void PatrolDataExReadsDeviceIndexNegativesAndBadDates()
    {
        byte[] r = Sample();
        // Byte 11 is the device index that CPatrolDataEx reads. Values are rounded to six places
        // because fractions come back as ten-thousandths.
        r[11] = 5;
        CPatrolDataEx d = new CPatrolDataEx(r);
        Assert.Equal(0, d.Result);
        Assert.Equal(5, d.DeviceIndex);
        Assert.Equal(new[] { 12.3456, -3.25, -0.5, 1 }, d.ItemData.Take(4).Select(i => Math.Round(i.Value, 6)));

        Assert.Equal(-1, new CPatrolDataEx(new byte[10]).Result);
        CPatrolDataEx bad = new CPatrolDataEx(PatrolRecord.Build(1, 2, new[] { 2023, 4, 31, 23, 59, 59 }));
        Assert.Equal(-2, bad.Result);
        Assert.Equal("Patrol time is error, the origin date is:2023-4-31 23:59:59", bad.Description);
    }

    /// <summary>
    /// Wraps a payload as a terminal reply: 7F, 1, 2C, result, two-byte length, payload, two zero
    /// bytes, 7F, with no escaping.
    /// </summary>
    static byte[] TerminalFrame(byte result, int length, params byte[] payload)
    {
        return new byte[] { 0x7F, 1, 0x2C, result, (byte)(length >> 8), (byte)length }.Concat(payload).Concat(new byte[] { 0, 0, 0x7F }).ToArray();
    }

    [Fact]
    public void TerminalItemsAreReadOnlyFromWholeSuccessfulReplies()
    {
        // Two 10-byte entries. Each holds a two-byte probe ID, a four-byte card shown as eight hex
        // digits, and a big-endian count of seconds after 2000-01-01, so 61 gives 00:01:01.
        byte[] items = { 0, 7, 0, 0, 0x01, 0xF4, 0, 0, 0, 61, 0, 8, 0xAB, 0xCD, 0, 1, 0x5B, 0x4C, 0x36, 0x30 };
        GetTerminalDataEventArgs e = new GetTerminalDataEventArgs(TerminalFrame(0, 20, items));
        Assert.Equal(new[] { 7, 8 }, e.Items.Select(i => i.ProbeID));
        Assert.Equal(new[] { "000001F4", "ABCD0001" }, e.Items.Select(i => i.CardID));
        Assert.Equal(new DateTime(2000, 1, 1, 0, 1, 1), e.Items[0].CheckTime);
        Assert.Equal(new DateTime(2000, 1, 1).AddSeconds(0x5B4C3630), e.Items[1].CheckTime);

        // A nonzero result, a length of 30 against 20 payload bytes, and a cut-off frame each
        // yield no items.
        Assert.Empty(new GetTerminalDataEventArgs(TerminalFrame(1, 20, items)).Items);
        Assert.Empty(new GetTerminalDataEventArgs(TerminalFrame(0, 30, items)).Items);
        Assert.Empty(new GetTerminalDataEventArgs(new byte[] { 0x7F, 1, 0x2C }).Items);
    }
}
