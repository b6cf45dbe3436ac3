/*
 * Drives Comm6091's commands through the Meter helper. Ask hooks a reply event, sends the command
 * and returns the event's args, and State shows what the meter then holds. Together they pin how
 * users, spots, plants, name tables, fingerprints, fonts, resources and GPRS settings are placed,
 * and how CCheckItemInfo splits values into fixed-point fields.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Comm6091;
using Xunit;

public class RouteLoadingTests
{
    [Fact]
    public void IdChangeWithoutTheOemKeySendsNothing()
    {
        using (Meter m = new Meter().Open())
        {
            // With a 300 ms timeout and no retries, any command actually sent would raise a reply
            // or OnTimeOut within the one-second pump. Zero events therefore means nothing went
            // out, and GetDeviceID then shows the ID is still 300.
            m.Comm.TimeOut = 300;
            m.Comm.RetryTimes = 0;
            int events = 0;
            m.Comm.OnSetDeviceID += (s, e) => events++;
            m.Comm.OnSetTerminalID += (s, e) => events++;
            m.Comm.OnDataReceived += (s, e) => events++;
            m.Comm.OnTimeOut += s => events++;
            m.Comm.OEM_Key = "not the key";
            m.Comm.SetDeviceID(300, 301);
            m.Comm.SetDeviceID(300, 301, 1);
            m.Comm.SetTerminalID(300, 302);
            Stopwatch sw = Stopwatch.StartNew();
            m.Pump(() => sw.ElapsedMilliseconds > 1000);
            Assert.Equal(0, events);
            Assert.Equal(300, m.Ask<GetDeviceIDEventargs>(h => m.Comm.OnGetDeviceID += (s, e) => h(e), m.Comm.GetDeviceID).DeviceID);
        }
    }

    static CSpotInfo Spot()
    {
        CCheckItemInfo numeric = new CCheckItemInfo { UnitIndex = 1, ItemNameIndex = 4, DefaultValue = 12.5, MinValue = -3.25, MaxValue = 100 };
        CCheckItemInfo logic = new CCheckItemInfo { isLogicType = 1, ItemNameIndex = 5, OptionIndex1 = 1, OptionIndex2 = 2, LogicDefaultValue = 1 };
        // Setting OptionCount also writes bytes 3 and 4 of bOrder, as the last test shows.
        logic.OptionCount = 2;
        // CardNumber is hex text, held padded to eight digits: 12C becomes 0000012C.
        CSpotInfo spot = new CSpotInfo { SpotName = "Gate A", CardNumber = "12C", isFingerCheck = 1, TotalItem = 2 };
        spot.Items[0] = numeric;
        spot.Items[1] = logic;
        return spot;
    }

    [Fact]
    public void RouteIsLoadedIntoTheMeter()
    {
        using (Meter m = new Meter().Open())
        {
            Assert.Equal(0, m.Ask<SetTitleEventArgs>(h => m.Comm.OnSetTitle += (s, e) => h(e), () => m.Comm.SetTitle(300, "Night round, ea\u00e9 wing")).Result);

            // The name is held cut to ten characters and the card padded to eight hex digits. The
            // finger arguments 2, 3, 10, 11 read back as 1,3,10,65535.
            CPatrolManInfo man = new CPatrolManInfo("Li Wei Long Name", "1A2B");
            man.SetFingerCheck(2, 3, 10, 11);
            Assert.Equal(0, m.Ask<SetUserInfoEventArgs>(h => m.Comm.OnSetUserInfo += (s, e) => h(e), () => m.Comm.WriteUserInfo(300, 2, 1, man)).Result);
            Assert.Equal(0, m.Ask<SetCurrentUserEventArgs>(h => m.Comm.OnSetCurrentUser += (s, e) => h(e), () => m.Comm.SetCurrentUser(300, 2)).Result);
            // The same spot goes to spot slot 0 and machine slot 1, and the machine form carries
            // no card number. In the held text, N:1:4:12.5:-3.25:100 is the numeric item's unit,
            // name, default, minimum and maximum. L:0:5:1,2:1 is the logic item's unit, name,
            // options and default.
            Assert.Equal(0, m.Ask<SetSpotInfoEventArgs>(h => m.Comm.OnSetSpotInfo += (s, e) => h(e), () => m.Comm.WriteSpotInfo(300, 0, Spot())).Result);
            Assert.Equal(0, m.Ask<WriteMachineInfoEventArgs>(h => m.Comm.OnWriteMachineInfo += (s, e) => h(e), () => m.Comm.WriteMachineInfo(300, 1, Spot())).Result);

            // The three-character card ABC is padded to 00000ABC, and the device list 7,8 follows
            // the finger flag.
            CPlantInfo plant = new CPlantInfo { PlantName = "Pump 1", CardID = "ABC", NeedForFinger = 1 };
            plant.DeviceList.AddRange(new ushort[] { 7, 8 });
            Assert.Equal(0, m.Ask<WritePlantInfoEventArgs>(h => m.Comm.OnWritePlantInfo += (s, e) => h(e), () => m.Comm.WritePlantInfo(300, 3, plant)).Result);

            Assert.Equal(0, m.Ask<SetCheckItemTableEventArgs>(h => m.Comm.OnSetCheckItemTable += (s, e) => h(e), () => m.Comm.SetCheckItemTable(300, 4, "Pressure")).Result);
            Assert.Equal(0, m.Ask<SetOptionTableEventArgs>(h => m.Comm.OnSetOptionTable += (s, e) => h(e), () => m.Comm.SetOptionTable(300, 1, "Open")).Result);
            Assert.Equal(0, m.Ask<SetUnitTableEventArgs>(h => m.Comm.OnSetUnitTable += (s, e) => h(e), () => m.Comm.SetUnitTable(300, 1, "kPa")).Result);

            var held = m.State();
            // The 16th byte starts a two-byte character, which is left out whole.
            Assert.Equal("Night round, ea", held["title"]);
            Assert.Equal("Li Wei Lon|00001A2B|1,3,10,65535", held["user.2"]);
            Assert.Equal("2", held["current_user"]);
            Assert.Equal("Gate A|0000012C|1|N:1:4:12.5:-3.25:100 L:0:5:1,2:1", held["spot.0"]);
            Assert.Equal("Gate A|1|N:1:4:12.5:-3.25:100 L:0:5:1,2:1", held["machine.1"]);
            Assert.Equal("Pump 1|00000ABC|1|7,8", held["plant.3"]);
            Assert.Equal(new[] { "Pressure", "Open", "kPa" }, new[] { held["item.4"], held["option.1"], held["unit.1"] });
        }
    }

    [Fact]
    public void FingerprintsAreWrittenListedReadAndCleared()
    {
        byte[] first = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        byte[] second = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
        // A template's reply takes longer than the control's first wait at its 115200 baud.
        using (Meter m = new Meter("--baud 115200").Open())
        {
            // Each helper returns the reply's result, with 0 for success. After the two writes,
            // slots 3 and 10 are the only ones listed.
            Func<int, byte[], int> write = (slot, data) => m.Ask<WriteFingermarkInfoEventArgs>(h => m.Comm.OnWriteFingermarkInfo += (s, e) => h(e), () => m.Comm.WriteFingermarkLib(300, slot, data)).m_Result;
            Func<int[]> list = () => m.Ask<GetFingermarkLibStateEventArgs>(h => m.Comm.OnGetFingermarkLibState += (s, e) => h(e), () => m.Comm.GetFingerMarkLibState(300)).FingerIndexList;
            Assert.Equal(0, write(3, first));
            Assert.Equal(0, write(10, second));
            Assert.Equal(new[] { 3, 10 }, list());

            ReadFingermarkInfoEventArgs read = m.Ask<ReadFingermarkInfoEventArgs>(h => m.Comm.OnReadFingermarkInfo += (s, e) => h(e), () => m.Comm.ReadFingermarkInfo(300, 10));
            Assert.Equal(0, read.Result);
            Assert.Equal(second, read.FingerData);

            // Clearing empties the whole library, so the list comes back empty.
            Assert.Equal(0, m.Ask<ClearFingerPrintEventArgs>(h => m.Comm.OnClearFingerPrint += (s, e) => h(e), () => m.Comm.ClearFingerprint(300)).Result);
            Assert.Empty(list());
        }
    }

    [Fact]
    public void FontAndResourceBlocksLandAtTheirOffsets()
    {
        byte[] a = Enumerable.Repeat((byte)0xA5, 256).ToArray();
        byte[] b = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        using (Meter m = new Meter().Open())
        {
            Func<Action, int> font = send => m.Ask<WriteFontEventArgs>(h => m.Comm.OnSetFontLib += (s, e) => h(e), send).Result;
            // The block for offset 256 is written first and the one for 0 second. The held font is
            // a followed by b, so each block lands at its offset whatever the order.
            Assert.Equal(0, font(() => m.Comm.WriteFont(300, true, 256, b)));
            Assert.Equal(0, font(() => m.Comm.WriteFont(300, false, 0, a)));
            Assert.Equal(BitConverter.ToString(a.Concat(b).ToArray()).Replace("-", "").ToLower(), m.State()["font"]);

            // Writing 256 bytes at 512 leaves the first 512 bytes as zeros, which are 1024 hex
            // digits ahead of the block.
            Assert.Equal(0, m.Ask<WriteResourceEventArgs>(h => m.Comm.OnWriteResourceLib += (s, e) => h(e), () => m.Comm.WriteResource(300, false, 512, a)).Result);
            Assert.Equal(new string('0', 1024) + BitConverter.ToString(a).Replace("-", "").ToLower(), m.State()["resource"]);
        }
    }

    [Fact]
    public void GprsSettingsArePlacedAsTheMethodsSay()
    {
        using (Meter m = new Meter().Open())
        {
            Func<Action, int> set = send => m.Ask<SetGPRSEventArgs>(h => m.Comm.OnSetGPRS += (s, e) => h(e), send).Result;
            // The host is upper-cased inside an AT+HDNSGETIP command, the port is prefixed with a
            // comma, and the APN is upper-cased. SetGPRS2 adds a login line that quotes the
            // upper-cased APN with the user and password kept as given.
            Assert.Equal(0, set(() => m.Comm.SetGPRS(300, "patrol.example.com", "9000", "cmnet")));
            var held = m.State();
            Assert.Equal(new[] { "AT+HDNSGETIP=\"PATROL.EXAMPLE.COM\"", ",9000", "CMNET" }, new[] { held["gprs.host"], held["gprs.port"], held["gprs.apn"] });

            Assert.Equal(0, set(() => m.Comm.SetGPRS2(300, "gprs.example.org", "9008", "cmwap", "Guard", "s3Cret")));
            held = m.State();
            Assert.Equal(new[] { "AT+HDNSGETIP=\"GPRS.EXAMPLE.ORG\"", ",9008", "CMWAP", "\"CMWAP\",\"Guard\",\"s3Cret\"" },
                new[] { held["gprs.host"], held["gprs.port"], held["gprs.apn"], held["gprs.login"] });
        }
    }

    [Fact]
    public void CheckItemValuesSplitIntoWholeAndTenThousandthsWithinRange()
    {
        // 12.5 splits into 12 and 5000 (13 88), and -3.25 into 0xFFFFFFFD and 2500 (09 C4). -0.5
        // becomes 0x80000000 with 5000, the top bit marking a negative value whose whole part is
        // 0. Each reads back unchanged.
        CCheckItemInfo item = new CCheckItemInfo { DefaultValue = 12.5, MinValue = -3.25, MaxValue = -0.5 };
        Assert.Equal(new uint[] { 12, 0xFFFFFFFD, 0x80000000 }, item.bLimit);
        Assert.Equal(new byte[] { 0x13, 0x88, 0x09, 0xC4, 0x13, 0x88 }, item.bOrder);
        Assert.Equal(new[] { 12.5, -3.25, -0.5 }, new[] { item.DefaultValue, item.MinValue, item.MaxValue });

        // Out-of-range values are clamped to plus or minus 99999999. The maximum reads back just
        // under 100000000, so its fraction is also held near its top.
        item.MaxValue = 5e8;
        item.MinValue = -1e12;
        Assert.Equal(99999999u, item.bLimit[2]);
        Assert.Equal(unchecked((uint)-99999999), item.bLimit[1]);
        Assert.InRange(item.MaxValue, 99999999.9998, 99999999.9999);

        // OptionCount writes 255, 0 over bOrder bytes 3 and 4, where the minimum's fraction was.
        item.OptionCount = 3;
        Assert.Equal(new byte[] { 255, 0 }, item.bOrder.Skip(3).Take(2));
    }
}
