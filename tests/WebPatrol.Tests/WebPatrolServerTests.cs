/*
 * Runs WebPatrolServer's MainForm in a ServerWindow and checks its replies, list rows, database
 * rows and data.bin for records, alarms and time requests. It also covers the test-mode and 3G
 * options and bad or reset connections.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WebPatrolServer;
using WebPatrolServer8;
using Xunit;

[Collection("Database")]
public class WebPatrolServerTests
{
    /// <summary>
    /// Two fixed bytes, then the record's own time fields, with the year as 24 for 2024.
    /// </summary>
    static readonly byte[] Ack = { 0x49, 0x6E, 24, 5, 6, 7, 8, 9 };
    readonly Database db;

    public WebPatrolServerTests(Database db)
    {
        this.db = db;
        db.Clear();
        CDatabase.CnnStr = db.ConnectionString;
    }

    static ServerWindow Start(bool noCheck = false, bool for3G = false)
    {
        return new ServerWindow(port => new MainForm(port, noCheck, for3G), f => ((MainForm)f).listen.clients);
    }

    static byte[] RecordFrame(int meter)
    {
        return ServerWindow.Frame(meter, 35, PatrolRecord.Build(0x12C, 0x1F4, new[] { 2024, 5, 6, 7, 8, 9 },
            PatrolRecord.Numeric(1, 12.5), PatrolRecord.Numeric(2, -3.25), PatrolRecord.Logic(3, 1)));
    }

    /// <summary>
    /// The file under Application.StartupPath may already hold data, so tests compare its growth; a
    /// missing file counts as 0.
    /// </summary>
    static long DataBinLength()
    {
        FileInfo f = new FileInfo(Path.Combine(Application.StartupPath, "data.bin"));
        return f.Exists ? f.Length : 0;
    }

    [Fact]
    public void RecordFromBoundMeterIsStoredShownAndAcknowledged()
    {
        long dataBin = DataBinLength();
        using (ServerWindow w = Start())
        {
            Assert.Equal(Ack, w.Send(RecordFrame(300), 8));
            string[] row = w.WaitForRows(1)[0];
            // The first column is R with the route name. It is followed by the spot card, spot
            // name, person card and person name.
            Assert.Equal("RNorth gate", row[0]);
            Assert.Equal(new[] { "0000012C", "Gate A", "000001F4", "Li Wei" }, row.Skip(3).Take(4));
        }
        Assert.Equal(1, db.Count("rcData"));
        DataRow origin = db.Query("SELECT OriginID, CardID, PatrolMan, MeterID, RouteID FROM Origin").Rows.Cast<DataRow>().Single();
        // Integer columns come back as Int64, hence 300L and 1L.
        Assert.Equal(new object[] { "0000012C", "000001F4", 300L, 1L }, origin.ItemArray.Skip(1));
        Assert.Equal(new[] { 12.5, -3.25, 1 }, db.Query("SELECT PatrolData FROM OriginData ORDER BY ItemID").Rows.Cast<DataRow>().Select(r => (double)r[0]));
        Assert.Equal(origin[0], db.Query("SELECT OriginID FROM ReceiveEvent").Rows[0][0]);
        // The stored record adds its raw 174 bytes to data.bin.
        Assert.Equal(dataBin + 174, DataBinLength());
    }

    [Fact]
    public void RecordFromMeterWithoutRouteIsRefusedAndNotStored()
    {
        using (ServerWindow w = Start())
        {
            // Unlike WebPatrolServer8, this server answers an unbound meter with F1 F2 instead of
            // the acknowledgement.
            Assert.Equal(new byte[] { 0xF1, 0xF2 }, w.Send(RecordFrame(301), 2));
            Assert.Equal("R0", w.WaitForRows(1)[0][0]);
        }
        Assert.Equal(0, db.Count("Origin"));
    }

    [Fact]
    public void AlarmIsStoredAsEventTypeOne()
    {
        // An alarm, function 69, has its own layout: person card at 4, spot card at 12, and the
        // time at 16, already with a two-digit year.
        byte[] alarm = new byte[174];
        alarm[3] = 0x7F;  // escaped in the frame, ahead of the cards and the time
        PatrolRecord.PutUInt(alarm, 4, 0x1F4);
        PatrolRecord.PutUInt(alarm, 12, 0x12C);
        new byte[] { 24, 5, 6, 7, 8, 9 }.CopyTo(alarm, 16);
        using (ServerWindow w = Start())
        {
            Assert.Equal(new byte[] { 0x49, 0x6E, 0x4F, 0x4B }, w.Send(ServerWindow.Frame(300, 69, alarm), 4));
            Assert.Equal(new[] { "Warning", "0000012C", "Gate A", "000001F4", "Li Wei" }, w.WaitForRows(1)[0].Take(1).Concat(w.Rows()[0].Skip(3).Take(4)));
        }
        DataRow origin = db.Query("SELECT CardID, PatrolMan, [Time] FROM Origin").Rows.Cast<DataRow>().Single();
        // The time is stored as DateTime text, so it is compared with ToString in the current
        // culture.
        Assert.Equal(new object[] { "0000012C", "000001F4", new DateTime(2024, 5, 6, 7, 8, 9).ToString() }, origin.ItemArray);
        Assert.Equal(1L, db.Query("SELECT EventType FROM ReceiveEvent").Rows[0][0]);
    }

    [Fact]
    public void TimeRequestIsAnsweredWithTheClock()
    {
        using (ServerWindow w = Start())
        {
            // The reply is two fixed bytes, the year as four decimal digits, then month, day,
            // hour, minute and second, one byte each.
            byte[] r = w.Send(ServerWindow.Frame(300, 34, new byte[174]), 11);
            Assert.Equal(new byte[] { 0x49, 0x6E }, r.Take(2));
            DateTime clock = new DateTime(r[2] * 1000 + r[3] * 100 + r[4] * 10 + r[5], r[6], r[7], r[8], r[9], r[10]);
            Assert.InRange((DateTime.Now - clock).TotalSeconds, -1, 60);
        }
    }

    [Fact]
    public void TestModeAnswersAndStoresNothing()
    {
        using (ServerWindow w = Start(noCheck: true))
        {
            Assert.Equal(Ack, w.Send(RecordFrame(300), 8));
            Assert.Equal("OK", w.WaitForRows(1)[0][0]);
        }
        // Same acknowledgement as a stored record, yet no rcData or Origin row.
        Assert.Equal(0, db.Count("rcData") + db.Count("Origin"));
    }

    [Fact]
    public void For3GShowsTheRawBytesAndAnswersZeros()
    {
        byte[] frame = RecordFrame(300);
        using (ServerWindow w = Start(for3G: true))
        {
            var meter = w.Connect();
            // In 3G mode the time part of the answer is zeros, and the row shows the frame as
            // spaced hex.
            Assert.Equal(new byte[] { 0x49, 0x6E, 0, 0, 0, 0, 0, 0 }, w.Send(frame, 8, meter));
            Assert.Equal(BitConverter.ToString(frame).Replace("-", " "), w.WaitForRows(1)[0][0]);
            // The connection is read on: a second frame is answered too.
            Assert.Equal(new byte[] { 0x49, 0x6E, 0, 0, 0, 0, 0, 0 }, w.Send(frame, 8, meter));
        }
        Assert.Equal(0, db.Count("rcData") + db.Count("Origin"));
    }

    [Fact]
    public void BadInputIsFlaggedAndClosedConnectionLeavesTheClients()
    {
        using (ServerWindow w = Start())
        {
            var meter = w.Connect();
            // A well-formed frame whose 20-byte payload is too short for a record gives the ! row.
            // Junk bytes on the same connection then give x, and the connection stays counted
            // until it is closed.
            byte[] shortFrame = ServerWindow.Frame(300, 35, new byte[20]);
            meter.GetStream().Write(shortFrame, 0, shortFrame.Length);
            Assert.Equal("!", w.WaitForRows(1)[0][0]);
            meter.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal("x", w.WaitForRows(2)[1][0]);
            Assert.Equal(1, w.ClientCount());
            meter.Close();
            ServerWindow.WaitFor(w.ClientCount, n => n == 0, "the client to leave");
        }
        Assert.Equal(0, db.Count("Origin"));
    }

    [Fact]
    public void ConnectionResetBeforeTheReplyLeavesTheServerAccepting()
    {
        using (ServerWindow w = Start())
        {
            // The alarm's reply goes out after its row and a pause; the meter resets first, so the
            // reply fails and the server closes that connection.
            var meter = w.Connect();
            byte[] alarm = ServerWindow.Frame(301, 69, new byte[174]);
            meter.GetStream().Write(alarm, 0, alarm.Length);
            Assert.Equal("Warning", w.WaitForRows(1)[0][0]);
            // A zero linger makes Close reset the connection instead of closing it gracefully.
            meter.Client.LingerState = new System.Net.Sockets.LingerOption(true, 0);
            meter.Close();
            Assert.StartsWith("Error:", w.WaitForRows(2)[1][0]);
            // A fresh connection still gets its full 11-byte time reply, so the listener is still
            // accepting.
            Assert.Equal(11, w.Send(ServerWindow.Frame(300, 34, new byte[174]), 11).Length);
        }
    }
}
