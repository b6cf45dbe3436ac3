extern alias Server8;

using System.Data;
using Server8::WebPatrolServer8;
using Xunit;

[Collection("Database")]
public class WebPatrolServer8Tests
{
    readonly Database db;

    public WebPatrolServer8Tests(Database db)
    {
        this.db = db;
        db.Clear();
        if (CDatabase.cnn.State != ConnectionState.Open)
        {
            CDatabase.cnn.ConnectionString = db.ConnectionString;
            CDatabase.cnn.Open();
        }
    }

    static ServerWindow Start()
    {
        return new ServerWindow(port => new MainForm(port), f => ((MainForm)f).listen.clients);
    }

    static byte[] RecordFrame(int meter)
    {
        return ServerWindow.Frame(meter, 0x23, PatrolRecord.Build(0x12C, 0x1F4, new[] { 2024, 5, 6, 7, 8, 9 },
            PatrolRecord.Numeric(1, 12.5), PatrolRecord.Numeric(2, -3.25), PatrolRecord.Logic(3, 1)));
    }

    [Fact]
    public void RecordFromBoundMeterIsStoredOnce()
    {
        using (ServerWindow w = Start())
        {
            Assert.Equal(new byte[] { 0x49, 0x6E }, w.Send(RecordFrame(300), 2));
            Assert.Equal(new byte[] { 0x49, 0x6E }, w.Send(RecordFrame(300), 2));
            Assert.Equal("R", w.WaitForRows(2)[0][0]);
        }
        Assert.Equal(1, db.Count("Origin"));
        Assert.Equal("0000012C", db.Query("SELECT CardID FROM Origin WHERE MeterID = 300 AND RouteID = 1").Rows[0][0]);
        Assert.Equal(3, db.Count("OriginData"));
        Assert.Equal(1, db.Count("ReceiveEvent"));
    }

    [Fact]
    public void RecordFromMeterWithoutRouteIsNotStored()
    {
        using (ServerWindow w = Start())
        {
            Assert.Equal(new byte[] { 0x49, 0x6E }, w.Send(RecordFrame(301), 2));
            Assert.Equal("R0", w.WaitForRows(1)[0][0]);
        }
        Assert.Equal(0, db.Count("Origin") + db.Count("ReceiveEvent"));
    }

    [Fact]
    public void BytesWithNoFrameGiveTheXRow()
    {
        using (ServerWindow w = Start())
        {
            w.SendOnly(new byte[] { 1, 2, 3 });
            Assert.Equal("x", w.WaitForRows(1)[0][0]);
        }
    }
}
