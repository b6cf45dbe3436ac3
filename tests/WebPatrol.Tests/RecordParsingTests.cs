using System;
using Comm6091;
using Xunit;

public class RecordParsingTests
{
    static readonly int[] Time = { 2024, 5, 6, 7, 8, 9 };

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
        Assert.Equal(-1, new CPatrolData(new byte[173]).Result);
        Assert.Null(new CPatrolData(null).ItemData[0]);

        CPatrolData d = new CPatrolData(PatrolRecord.Build(1, 2, new[] { 2024, 2, 30, 7, 8, 9 }));
        Assert.Equal(-2, d.Result);
        Assert.Equal("Patrol time is error, the origin date is:2024-2-30 7:8:9", d.Description);
    }
}
