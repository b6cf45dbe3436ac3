using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Comm6091;
using Xunit;

public class MeterTests
{
    const string Record0 = "0000012C 000001F4 2024-05-06T07:08:09 N:1:12.5 N:2:-3.25 L:3:1";
    const string Record1 = "0000012D 000001F5 2024-05-06T07:20:00 N:1:13.75";

    [Fact]
    public void PortOpensAndCloses()
    {
        using (Meter m = new Meter())
        {
            OpenMeterEventArgs opened = null;
            // The event is checked right after OpenMeter with no pumping, so it is expected to be
            // raised during the call.
            m.Comm.OnOpenMeter += (s, e) => opened = e;
            m.Comm.OpenMeter();
            Assert.True(opened.Result);
            Assert.True(m.Comm.PortOpened);
            m.Comm.CloseMeter();
            Assert.False(m.Comm.PortOpened);
        }
        using (ZYF1Comm comm = new ZYF1Comm())
        {
            // A port that does not exist must throw and leave PortOpened false.
            comm.COMPort = "/dev/no-such-port";
            Assert.ThrowsAny<Exception>(() => comm.OpenMeter());
            Assert.False(comm.PortOpened);
        }
    }

    [Fact]
    public void IdAndVersionAreTheMeters()
    {
        using (Meter m = new Meter().Open())
        {
            GetDeviceIDEventargs id = m.Ask<GetDeviceIDEventargs>(h => m.Comm.OnGetDeviceID += (s, e) => h(e), m.Comm.GetDeviceID);
            Assert.Equal(new[] { 0, 300 }, new[] { id.Result, id.DeviceID });
            Assert.Equal(300, m.Ask<GetTerminalIDEventArgs>(h => m.Comm.OnGetTerminalID += (s, e) => h(e), m.Comm.GetTerminalID).DeviceID);
            GetVersionEventArgs v = m.Ask<GetVersionEventArgs>(h => m.Comm.OnGetVersion += (s, e) => h(e), () => m.Comm.Version(300));
            // Version 1.2.3 maps to major 1, minor 2 and device type 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { v.Result, v.MajorVer, v.MinorVer, v.DeviceType });
            GetTerminalVersionEventArgs tv = m.Ask<GetTerminalVersionEventArgs>(h => m.Comm.OnGetTerminalVersion += (s, e) => h(e), () => m.Comm.TerminalVersion(300));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { tv.MajorVer, tv.MinorVer, tv.DeviceType });
        }
    }

    [Fact]
    public void ClockIsSetToTheGivenMinute()
    {
        using (Meter m = new Meter().Open())
        {
            Func<Action, int> setDevice = send => m.Ask<SetDeviceTimerEventArgs>(h => m.Comm.OnSetDeviceTimer += (s, e) => h(e), send).Result;
            Assert.Equal(0, setDevice(() => m.Comm.SetDeviceTimer(300, new DateTime(2025, 1, 2, 3, 4, 5))));
            Assert.Equal("2025-01-02 03:04:00", m.State()["clock"]);

            SetTerminalTimerEventArgs t = m.Ask<SetTerminalTimerEventArgs>(h => m.Comm.OnSetTerminalTimer += (s, e) => h(e), () => m.Comm.SetTerminalTimer(300, 2026, 11, 12, 13, 14, 15));
            Assert.Equal(0, t.Result);
            Assert.Equal("2026-11-12 13:14:00", m.State()["clock"]);

            setDevice(() => m.Comm.SetDeviceTimer(300, 2025, 1, 2, 3, 4, 5));
            Assert.Equal("2025-01-02 03:04:00", m.State()["clock"]);

            // An impossible date, 30 February or month 13, throws ArgumentOutOfRangeException; the
            // pause gives any frame time to arrive, and the unchanged clock shows none was sent.
            Assert.Throws<ArgumentOutOfRangeException>(() => m.Comm.SetDeviceTimer(300, 2025, 2, 30, 0, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => m.Comm.SetTerminalTimer(300, 2025, 13, 1, 0, 0, 0));
            Thread.Sleep(300);
            Assert.Equal("2025-01-02 03:04:00", m.State()["clock"]);
        }
    }

    [Fact]
    public void RecordsAreCountedReadAndCleared()
    {
        using (Meter m = new Meter("", Record0, Record1).Open())
        {
            Func<int> count = () => m.Ask<GetRecordCountEventArgs>(h => m.Comm.OnGetRecordCount += (s, e) => h(e), () => m.Comm.GetRecordCount(300)).RecordCount;
            Assert.Equal(2, count());

            GetRecordEventArgs r0 = m.Ask<GetRecordEventArgs>(h => m.Comm.OnGetRecord += (s, e) => h(e), () => m.Comm.GetData(300, 0, true));
            Assert.Equal(0, r0.Result);
            Assert.Equal(new uint[] { 0x12C, 0x1F4 }, new[] { r0.PatrolData.SpotCard, r0.PatrolData.PersonCard });
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), r0.PatrolData.PatrolTime);
            Assert.Equal(new[] { 12.5, -3.25, 1 }, r0.PatrolData.ItemData.Take(3).Select(i => i.Value));

            // GetDataEx reports through its own event, OnGetRecordEx, with the same record fields.
            GetRecordExEventArgs r1 = m.Ask<GetRecordExEventArgs>(h => m.Comm.OnGetRecordEx += (s, e) => h(e), () => m.Comm.GetDataEx(300, 1, false));
            Assert.Equal(new uint[] { 0x12D, 0x1F5 }, new[] { r1.PatrolData.SpotCard, r1.PatrolData.PersonCard });
            Assert.Equal(13.75, r1.PatrolData.ItemData[0].Value);

            Assert.Equal(0, m.Ask<ClearDataEventArgs>(h => m.Comm.OnClearData += (s, e) => h(e), () => m.Comm.ClearData(300)).Result);
            Assert.Equal(0, count());
            Assert.Equal("0", m.State()["records"]);
        }
    }

    [Fact]
    public void TerminalRecordsAreCountedReadAndCleared()
    {
        // In terminal mode a record is a probe ID, a card in hex and a time.
        using (Meter m = new Meter("--terminal", "7 000001F4 2024-05-06T07:08:09", "8 0000ABCD 2024-05-06T07:20:00").Open())
        {
            Func<int> count = () => m.Ask<GetTerminalRecordCountEventArgs>(h => m.Comm.OnGetTerminalRecordCount += (s, e) => h(e), () => m.Comm.GetTerminalRecordCount(300)).RecordCount;
            Assert.Equal(2, count());

            GetTerminalDataEventArgs d = m.Ask<GetTerminalDataEventArgs>(h => m.Comm.OnGetTerminalData += (s, e) => h(e), () => m.Comm.GetTerminalData(300, 1));
            // Asking for index 1 gives exactly one item, the second record, with its card kept as
            // text.
            CTerminalDataItem item = d.Items.Single();
            Assert.Equal(8, item.ProbeID);
            Assert.Equal("0000ABCD", item.CardID);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 20, 0), item.CheckTime);

            Assert.Equal(0, m.Ask<ClearTerminalDataEventArgs>(h => m.Comm.OnClearTerminalData += (s, e) => h(e), () => m.Comm.ClearTerminalData(300)).Result);
            Assert.Equal(0, count());
        }
    }

    [Fact]
    public void SilentOrGarblingMeterIsRetriedThenTimesOut()
    {
        // A meter that doesn't answer (the frame is for another ID), one that always garbles, and
        // one that garbles once and then falls silent: each gets RetryTimes resends, then OnTimeOut.
        foreach (var meter in new[] { Tuple.Create("", 301), Tuple.Create("--noise 1000", 300), Tuple.Create("--noise 1 --mute 1", 300) })
        {
            using (Meter m = new Meter(meter.Item1).Open())
            {
                // A 200 ms time-out with two retries keeps each case short; OnRetrying passes the
                // resend number, so retries must read 1 then 2 before OnTimeOut.
                m.Comm.TimeOut = 200;
                m.Comm.RetryTimes = 2;
                List<int> retries = new List<int>();
                bool timedOut = false;
                m.Comm.OnRetrying += (s, n) => retries.Add(n);
                m.Comm.OnTimeOut += s => timedOut = true;
                m.Comm.Version(meter.Item2);
                // Pump fails the test if OnTimeOut has not come within 15 seconds.
                m.Pump(() => timedOut);
                Assert.Equal(new[] { 1, 2 }, retries);
            }
        }
    }

    [Fact]
    public void ReplyNotStartingWithTheFlagIsAskedAgain()
    {
        using (Meter m = new Meter("--noise 1").Open())
        {
            int retries = 0;
            m.Comm.OnRetrying += (s, n) => retries++;
            Assert.Equal(300, m.Ask<GetDeviceIDEventargs>(h => m.Comm.OnGetDeviceID += (s, e) => h(e), m.Comm.GetDeviceID).DeviceID);
            // With one garbled reply the command is sent once more and the second reply gives the
            // ID.
            Assert.Equal(1, retries);
        }
    }

    [Fact]
    public void EveryReplyIsDecodedForOnDataReceived()
    {
        // The ID 0x7F7E puts a flag byte and an escape byte inside every frame, both ways.
        using (Meter m = new Meter("--id 32638 --version 1.127.126").Open())
        {
            List<byte[]> received = new List<byte[]>();
            // OnDataReceived gets each reply frame with escapes removed, one per command.
            m.Comm.OnDataReceived += (s, e) => received.Add(e.Data);
            Assert.Equal(32638, m.Ask<GetDeviceIDEventargs>(h => m.Comm.OnGetDeviceID += (s, e) => h(e), m.Comm.GetDeviceID).DeviceID);
            GetVersionEventArgs v = m.Ask<GetVersionEventArgs>(h => m.Comm.OnGetVersion += (s, e) => h(e), () => m.Comm.Version(32638));
            Assert.Equal(new[] { 127, 126 }, new[] { v.MinorVer, v.DeviceType });
            Assert.Equal(2, received.Count);
            // 32638 is 0x7F7E: after the leading 0x7F the decoded reply holds the ID as the plain
            // bytes 0x7F 0x7E.
            Assert.Equal(new byte[] { 0x7F, 0x7F, 0x7E, 0, 0, 0 }, received[0].Take(6));
            // The version reply ends with 1, 0x7F and 0x7E, matching version 1.127.126.
            Assert.Equal(new byte[] { 0x7F, 0x7F, 0x7E, 0, 0, 3, 1, 0x7F, 0x7E }, received[1].Take(9));
        }
    }

    [Fact]
    public void WriteAndReadPassStraightToThePort()
    {
        // The frame is written as given and the reply is read back unchanged, byte for byte.
        using (Meter m = new Meter(false, "", new string[0]).Open())
        {
            // Each Read waits up to 5 seconds.
            m.Comm.ReadTimeOut = 5000;
            byte[] getId = { 0x7F, 0xFF, 0xFF, 0x20, 0, 0, 0x02, 0x1E, 0x7F };
            m.Comm.Write(getId, 0, getId.Length);
            byte[] reply = new byte[9];
            // Read may return fewer bytes than asked, so the loop gathers until all nine are in.
            for (int got = 0; got < reply.Length; )
                got += m.Comm.Read(reply, got, reply.Length - got);
            Assert.Equal(new byte[] { 0x7F, 0x01, 0x2C, 0, 0, 0, 0x00, 0x2D, 0x7F }, reply);
        }
    }
}
