/*
 * Runs WebPatrolServer8's MainForm in a ServerWindow and checks, against the shared database, what
 * it stores and which row it shows. A bound meter's record is stored once with its items and one
 * event. Nothing is stored for an unbound meter, concurrent records are each stored, nothing is
 * stored partially, and bad input gives the x and ! rows. The extern alias keeps this assembly's
 * types apart from same-named ones.
 */
extern alias Server8;

using System.Data;
using System.Linq;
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
        // CDatabase.cnn is static and stays open across tests, so its connection string is set
        // only on first use, while it is still closed.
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
            // Send opens a new connection each time. The identical second record is answered too
            // but adds no Origin row.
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
            // The unbound meter still gets the same two-byte answer; only the R0 row shows the
            // refusal.
            Assert.Equal(new byte[] { 0x49, 0x6E }, w.Send(RecordFrame(301), 2));
            Assert.Equal("R0", w.WaitForRows(1)[0][0]);
        }
        Assert.Equal(0, db.Count("Origin") + db.Count("ReceiveEvent"));
    }

    [Fact]
    public void RecordsSentTogetherAreEachStored()
    {
        using (ServerWindow w = Start())
        {
            // Each frame goes on its own connection without waiting for a reply. The seconds byte
            // i keeps the eight records distinct.
            for (int i = 0; i < 8; i++)
                w.SendOnly(ServerWindow.Frame(300, 0x23, PatrolRecord.Build(0x12C, 0x1F4, new[] { 2024, 5, 6, 7, 8, i },
                    PatrolRecord.Numeric(1, i), PatrolRecord.Numeric(2, -i), PatrolRecord.Logic(3, 1))));
            w.WaitForRows(8);
        }
        Assert.Equal(new[] { 8, 24, 8 }, new[] { db.Count("Origin"), db.Count("OriginData"), db.Count("ReceiveEvent") });
        Assert.Equal(Enumerable.Range(0, 8).Select(i => (double)i), db.Query("SELECT PatrolData FROM OriginData WHERE ItemID = 1 ORDER BY PatrolData").Rows.Cast<DataRow>().Select(r => (double)r[0]));
    }

    [Fact]
    public void RecordIsStoredWholeOrNotAtAll()
    {
        // The event row can't be written: the record's other rows go too, and its next sending
        // stores it whole.
        db.Query("CREATE TRIGGER NoEvent BEFORE INSERT ON ReceiveEvent BEGIN SELECT RAISE(ABORT, 'disk full'); END");
        try
        {
            using (ServerWindow w = Start())
            {
                // The reply is not checked here; the row shows that the record was handled.
                w.Send(RecordFrame(300), 2);
                w.WaitForRows(1);
            }
        }
        finally
        {
            db.Query("DROP TRIGGER NoEvent");
        }
        Assert.Equal(0, db.Count("Origin") + db.Count("OriginData"));
        using (ServerWindow w = Start())
            w.Send(RecordFrame(300), 2);
        Assert.Equal(new[] { 1, 3, 1 }, new[] { db.Count("Origin"), db.Count("OriginData"), db.Count("ReceiveEvent") });
    }

    [Fact]
    public void BytesWithNoFrameGiveTheXRowAndAFailedCheckTheBangRow()
    {
        using (ServerWindow w = Start())
        {
            w.SendOnly(new byte[] { 1, 2, 3 });
            Assert.Equal("x", w.WaitForRows(1)[0][0]);
            byte[] frame = RecordFrame(300);
            // Flipping the low bit of the last checksum byte, just before the closing 7F, makes
            // the check fail.
            frame[frame.Length - 2] ^= 1;
            w.SendOnly(frame);
            Assert.Equal("!", w.WaitForRows(2)[1][0]);
        }
        Assert.Equal(0, db.Count("Origin"));
    }
}
