/*
 * Runs a TCP server for patrol devices. A blocking accept loop registers each socket in a shared
 * client list and starts an asynchronous receive, and each completed receive passes through
 * args_Completed into OnReceiveData. There each chunk is unframed and checksummed by GetPackage,
 * then dispatched by the mode flags and the function byte. Depending on that dispatch, the chunk
 * is shown in the UI, stored raw and as decoded patrol or alarm rows in SQL Server, appended to
 * local files, and answered with a short reply. Route, item-count and name lookups each open their
 * own connection from CDatabase.CnnStr, while new IDs are read on the saving connection under a
 * static lock. Every UI update goes through Control.Invoke, and the receive is re-armed with the
 * same event args after each chunk until a zero-length receive closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Drawing;
using WebPatrolServer8;
using CardReader;

namespace WebPatrolServer
{
    /// <summary>
    /// Callers set the public socket, control and flag fields before calling ListenClient; the
    /// methods use them without null checks.
    /// </summary>
    public class Listen
    {
        /// <summary>
        /// Must already be bound and listening; ListenClient only calls Accept on it.
        /// </summary>
        public Socket server;
        /// <summary>
        /// Shared between the accept loop and receive completions, so every add or remove happens
        /// under lock(clients).
        /// </summary>
        public List<ClientInfo> clients;
        /// <summary>
        /// Read once per pass of the accept loop, so a stop request takes effect only after the
        /// blocking Accept returns with the next connection.
        /// </summary>
        private bool _ShouldStop;
        /// <summary>
        /// Main event grid; rows are added only inside delegates passed to Invoke, and the patrol,
        /// 3G and test paths trim it to 2000 rows by dropping the oldest.
        /// </summary>
        public ListView list;
        /// <summary>
        /// When checked, each newly added row in those paths is scrolled into view.
        /// </summary>
        public CheckBox checkBox1;
        public NotifyIcon notifyIcon;
        public RichTextBox rct;
        /// <summary>
        /// Test mode: clean frames get an OK row and an echo reply, with no route lookup and no
        /// database write.
        /// </summary>
        public bool NoCheck = false;
        /// <summary>
        /// Takes priority over every other mode: any chunk that yields at least one framed byte is
        /// shown as hex and answered with a fixed reply, whatever its checksum result.
        /// </summary>
        public bool For3G = false;
        /// <summary>
        /// Status trace, newest first, kept to 301 entries by ShowInfo.
        /// </summary>
        public ListBox infoBox;
        /// <summary>
        /// Static, so the serialization in SaveF1PatrolRecord spans every Listen instance in the
        /// process, not just one listener.
        /// </summary>
        private static readonly object SaveLock = new object();

        /// <summary>
        /// Only sets the flag; a thread blocked in Accept stays blocked until another client
        /// connects.
        /// </summary>
        public void RequestStop()
        {
            _ShouldStop = true;
        }

        public void ListenClient()
        {
            while (!_ShouldStop)
            {
                // Accept blocks; each returned socket gets its own ClientInfo entry and its own
                // SocketAsyncEventArgs below.
                Socket clientSock = server.Accept();
                ClientInfo ci = new ClientInfo();
                ci.ClientSocket = clientSock;
                ci.fromIP = clientSock.RemoteEndPoint;
                ci.LoginTime = DateTime.Now;
                lock (clients)
                {
                    clients.Add(ci);
                    // Pruning walks backwards so removing index i does not shift the entries still
                    // to be visited; sockets whose Connected flag has gone false are closed and
                    // dropped each time a new client arrives.
                    for (int i = clients.Count - 1; i >= 0; i--)
                    {
                        if (clients[i].ClientSocket.Connected == false)
                        {
                            clients[i].ClientSocket.Close();
                            clients.Remove(clients[i]);
                        }
                    }
                }

                // One event args object with one 1000-byte buffer per client is reused for every
                // receive on that socket; each chunk is parsed on its own, so no bytes carry over
                // between receives.
                SocketAsyncEventArgs e = new SocketAsyncEventArgs();
                e.UserToken = clientSock;
                e.RemoteEndPoint = clientSock.RemoteEndPoint;
                e.SetBuffer(new byte[1000], 0, 1000);
                e.Completed += new EventHandler<SocketAsyncEventArgs>(args_Completed);
                // ReceiveAsync returns false when the receive finished synchronously; Completed is
                // then not raised, so the handler is called directly, otherwise that chunk would
                // never be processed.
                if (!clientSock.ReceiveAsync(e))
                    args_Completed(clientSock, e);
            }
        }

        /// <summary>
        /// Entry point both for raised Completed events and for synchronous completions; only
        /// Receive results reach OnReceiveData, and other operations are ignored.
        /// </summary>
        private void args_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e == null) return;
            Socket s = e.UserToken as Socket;
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Disconnect:
                    // Linger off with a zero timeout makes Close drop the connection without
                    // waiting for unsent data.
                    s.LingerState = new LingerOption(false, 0);
                    s.Disconnect(false);
                    s.Close();
                    return;
                case SocketAsyncOperation.Receive:
                    break;
                default:
                    return;
            }
            OnReceiveData(s, e.Buffer,e);
        }

        /// <summary>
        /// Buffer used only by the BeginReceive path in ReceiveEnd and shared by every client on
        /// that path; the parameter of the same name in GetPackage hides it.
        /// </summary>
        byte[] data = new byte[1000];
        /// <summary>
        /// Extracts the first frame from a chunk. Bytes before the first 0x7F are skipped, the
        /// bytes up to the next 0x7F are unescaped (7E 5E becomes 7F, 7E 5D becomes 7E, any other
        /// 7E is kept), and both 0x7F delimiters stay in the result. Result is 0 for a complete
        /// frame with a matching checksum, 1 for a missing closing 0x7F, 2 for a checksum mismatch
        /// (overriding 1), and 3 when three or fewer bytes were collected, as for an empty chunk.
        /// </summary>
        private byte[] GetPackage(byte[] data, out int Result)
        {
            List<byte> lst = new List<byte>();
            int flag = 0;
            int k = 0;
            int Check_Value = 0;
            k = 0;
            // The loop stops one short of the end so the escape test can read data[k + 1]; the
            // last byte is tested as a closing delimiter after the loop.
            for (; k < data.Length - 1; k++)
            {
                if (flag == 0 && data[k] == 0x7F)
                {
                    lst.Add(data[k]);
                    flag = 1;
                }
                else if (flag == 1 && data[k] != 0x7F)
                {
                    // The second byte of an escape pair is consumed by k++ so it is not copied
                    // again on the next pass.
                    if (data[k] == 0x7E && data[k + 1] == 0x5E)
                    {
                        lst.Add(0x7F);
                        k++;
                    }
                    else if (data[k] == 0x7E && data[k + 1] == 0x5D)
                    {
                        lst.Add(0x7E);
                        k++;
                    }
                    else
                    {
                        lst.Add(data[k]);
                    }
                }
                else if (flag == 1 && data[k] == 0x7F)
                {
                    lst.Add(data[k]);
                    flag = 2;
                    // Anything after the closing delimiter is ignored, including any further frame
                    // in the same chunk.
                    break;
                }
            }
            // True only when the loop ran out with k on the last index and no closing delimiter
            // yet; after a break flag is already 2, and after an escape pair ending the chunk k is
            // past the end.
            if (k < data.Length && flag == 1 && data[k] == 0x7F)
            {
                flag = 2;
                lst.Add(data[k]);
            }
            Check_Value = 0;
            // The checksum is the 16-bit sum of the unescaped bytes between the opening delimiter
            // and the two checksum bytes, compared with those two bytes read big-endian. Example:
            // 7F 00 01 23 00 24 7F sums 00 + 01 + 23 = 0x24, the trailer reads 0x0024, and Result
            // is 0.
            if (lst.Count > 3)
            {
                for (int i = 1; i < lst.Count - 3; i++)
                {
                    Check_Value += lst[i];
                }
            }
            if (lst.Count > 3)
            {
                int frameSum = (lst[lst.Count - 3] << 8) | (lst[lst.Count - 2]);
                Check_Value = Check_Value & 0xFFFF;
                Result = 0;
                // An unterminated frame still has its last two collected bytes compared as a
                // checksum, so it reports 1 only if that sum happens to match and 2 otherwise.
                if (flag != 2)
                {
                    Result = 1;
                }
                if (frameSum != Check_Value)
                {
                    Result = 2;
                }
            }
            else
            {
                Result = 3;
            }
            // Both delimiters are kept, so callers read the device number from index 1 and the
            // function byte from index 3.
            return lst.ToArray();
        }

        private int SendData(Socket cl, byte[] data)
        {
            int sentCount = 0;
            return sentCount;
        }

        public delegate void dgHandler();
        /// <summary>
        /// Invoke runs the delegate on the thread that owns list and blocks the caller until it
        /// finishes, so receive handling waits for the UI; type selects the row's image index.
        /// </summary>
        private void ShowMessage(string msg, int type = 0)
        {
            dgHandler dg = delegate()
            {
                ListViewItem itm = new ListViewItem();
                itm.Text = msg;
                itm.ImageIndex = type;
                list.Items.Add(itm);
            };
            list.Invoke(dg);
        }

        private void ShowInfo(string msg)
        {
            dgHandler dg = delegate()
            {
                // Newest messages go to the top.
                infoBox.Items.Insert(0, msg);
                // Removes from the bottom until 301 items remain; for example, 302 items lose only
                // index 301.
                for (int i = infoBox.Items.Count - 1; i > 300; i--)
                {
                    infoBox.Items.RemoveAt(i);
                }
            };
            infoBox.Invoke(dg);
        }

        /// <summary>
        /// Handles one completed receive. A positive byte count is copied out, unframed, dispatched
        /// by mode and function byte, and then the receive is re-armed on the same event args; a
        /// count of zero means the peer closed, and the socket is dropped. dt is the event args
        /// buffer, so only its first BytesTransferred bytes belong to this chunk.
        /// </summary>
        void OnReceiveData(Socket client, byte[] dt, SocketAsyncEventArgs e)
        {
            try
            {
                string routename = "";
                ShowInfo("Data arriving...");
                if (e.BytesTransferred > 0) // Receieved data length > 0
                {
                    // data keeps the raw wire bytes, still escaped and with delimiters, and is
                    // what goes to rcData and rd.dat; rcdata is the unescaped frame used for
                    // decoding.
                    byte[] data = new byte[e.BytesTransferred];
                    byte[] rcdata;
                    ShowInfo("Received Length: " + e.BytesTransferred);
                    try
                    {
                        Array.Copy(dt, data, e.BytesTransferred);//复制有效数据
                    }
                    catch (Exception ee)
                    {
                        notifyIcon.ShowBalloonTip(300, "", ee.Message, ToolTipIcon.Error);
                    }
                    int Result = 0;
                    ShowInfo("Checking data...");
                    rcdata = GetPackage(data, out Result);
                    ShowInfo("Checked: Result=" + Result);
                    string receivestr = "";
                    if (data.Length > 0)
                    {
                        // The raw chunk as space-separated hex, so bytes 7F 00 1A become 7F 00 1A;
                        // several grid rows show it.
                        receivestr = BitConverter.ToString(data).Replace("-", " ");
                    }
                    long RouteID = 0;
                    if (For3G && rcdata.Length > 0)
                    {
                        #region For3G
                        ShowInfo("Working in 3G mode...");
                        dgHandler dgadd3G = delegate()
                        {
                            ListViewItem itm = new ListViewItem();
                            itm.Text = receivestr;
                            list.Items.Add(itm);
                            if(list.Items.Count > 2000)
                            {
                                list.Items.RemoveAt(0);
                            }
                            if (checkBox1.Checked)
                            {
                                itm.EnsureVisible();
                            }
                        };
                        list.Invoke(dgadd3G);

                        // Every frame in this mode gets the same eight bytes back; nothing from
                        // the request is echoed.
                        byte[] rcv3G = { 0x49, 0x6E, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        client.Send(rcv3G);
                        ShowInfo("Send ok");
                        #endregion
                    }
                    else if (rcdata.Length > 6 && Result == 0)      //data is valid
                    {
                        if (NoCheck)            //Test mode
                        {
                            #region NoCheck
                            ShowInfo("Working in test mode...");
                            dgHandler dgadd = delegate()
                            {
                                ListViewItem itm = new ListViewItem();
                                itm.Text = "OK";
                                list.Items.Add(itm);
                                if (list.Items.Count > 2000)
                                {
                                    list.Items.RemoveAt(0);
                                }
                                if (checkBox1.Checked)
                                {
                                    itm.EnsureVisible();
                                }
                            };
                            list.Invoke(dgadd);

                            // rcdata[24..29] are payload bytes 18 to 23, the six bytes
                            // GenPatrolData reads as year, month, day, hour, minute and second, so
                            // the reply echoes the device's own timestamp; shorter frames get no
                            // reply.
                            if (rcdata.Length >= 30)
                            {
                                byte[] rcv = { 0x49, 0x6E, rcdata[24],rcdata[25],rcdata[26],rcdata[27],rcdata[28],rcdata[29] };
                                client.Send(rcv);
                                ShowInfo("Send ok");
                            }
                            #endregion
                        }
                        else if (rcdata.Length >= 180)
                        {
                            // The device number is the two bytes after the opening delimiter,
                            // big-endian: 01 2C gives 300.
                            int DeviceID = rcdata[1] * 256 + rcdata[2];
                            ShowInfo("Device ID: " + DeviceID);
                            // GetRouteID returns 0 for a device with no route and -1 when the
                            // lookup failed; both count as unbound below, since saving and the
                            // positive reply need RouteID above 0.
                            RouteID = GetRouteID(DeviceID, out routename);
                            ShowInfo("Route: " + RouteID);
                            ShowInfo("Saving to cach...");
                            // Every frame of 180 bytes or more is stored raw before its function
                            // byte is examined; if that insert fails, the chunk gets no reply and
                            // the next receive is armed at once.
                            int ret = SaveDataTorcData(DeviceID, "", "", "", 0, data);
                            if (ret < 0)
                            {
                                ShowInfo("Save data error:" + ret);
                                if (!client.ReceiveAsync(e))
                                    args_Completed(client, e);
                                return;
                            }
                            ShowInfo("Saved");
                            // rcdata[3] selects the handler: 35 is decoded as a patrol record, 69
                            // as an alarm, 34 is answered with the server clock, and other values
                            // are only stored raw.
                            int FID = rcdata[3];
                            ShowInfo("Function ID:" + FID);
                            // Also requires at least 183 raw bytes, counted before unescaping, on
                            // top of the 180 unescaped bytes already ensured.
                            if (FID == 35 && e.BytesTransferred >= 183)
                            {
                                #region Patrol
                                CPatrolData cp = new CPatrolData();
                                // rcdata[5] is the payload length and the payload starts at
                                // rcdata[6], cut to what is present; a length byte of 174 in a
                                // 190-byte frame copies rcdata[6] through rcdata[179], and any
                                // length byte below 174 fails the next check.
                                byte[] cach = new byte[Math.Min(rcdata[5], rcdata.Length - 6)];
                                ShowInfo("Cach size:" + cach.Length);
                                Array.Copy(rcdata, 6, cach, 0, cach.Length);
                                if (cach.Length >= 174)
                                {
                                    ShowInfo("Decoding...");
                                    GenPatrolData(cach, out cp);
                                    ShowInfo("Decoded");
                                    // ItemCount comes from the route configuration, not from the
                                    // frame, and decides how many of the 15 decoded items reach
                                    // the file and the database.
                                    int ItemCount = GetItemCount(DeviceID, cp.m_SpotCard);
                                    if (cp.m_Result < 0)
                                    {
                                        ShowInfo("Error:" + cp.m_Description);
                                    }
                                    string saveError = "";
                                    // Records from devices with RouteID 0 or -1 are not saved and
                                    // count as success here, so they still get a grid row;
                                    // otherwise saveResult is 0 when saved or already present, -1
                                    // for an unusable patrol time and -2 for a database error.
                                    int saveResult = RouteID > 0 ? SaveF1PatrolRecord(DeviceID, RouteID, cp, out saveError) : 0;
                                    try
                                    {
                                        // Only a failed save appends the raw chunk to rd.dat, and
                                        // any file error there is ignored.
                                        if (saveResult < 0)
                                        {
                                            SaveToLogFile(data);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    dgHandler dg1 = delegate()
                                    {
                                        notifyIcon.ShowBalloonTip(300, "Data Receive", "Patrol Record Received", ToolTipIcon.Info);
                                    };
                                    list.Invoke(dg1);
                                    if (saveResult >= 0)
                                    {
                                        dgHandler dg = delegate()
                                        {
                                            ListViewItem itm = new ListViewItem();
                                            // Shows R plus the route name, R0 for an unbound
                                            // device, and a bare R after a failed route lookup
                                            // whose name is empty; unbound rows are blue, bound
                                            // rows dark green.
                                            itm.Text = "R" + (RouteID == 0 ? "0" : ( routename));
                                            itm.Tag = cp;
                                            itm.SubItems.Add(DateTime.Now.ToString());
                                            itm.SubItems.Add(client.RemoteEndPoint.ToString());
                                            itm.SubItems.Add(cp.m_SpotCard);
                                            // The spot and user name lookups query the database
                                            // from inside this delegate, so they run on the UI
                                            // thread.
                                            itm.SubItems.Add(GetSpotName(cp.m_SpotCard));
                                            itm.SubItems.Add(cp.m_PersonCard);
                                            itm.SubItems.Add(GetUserName(cp.m_PersonCard));
                                            itm.SubItems.Add(cp.m_PatrolTime.ToString());
                                            itm.SubItems.Add(receivestr);
                                            itm.ForeColor = RouteID == 0 ? Color.Blue : Color.DarkGreen;
                                            itm.SubItems.Add(e.BytesTransferred.ToString());
                                            list.Items.Add(itm);
                                            if (list.Items.Count > 2000)
                                            {
                                                list.Items.RemoveAt(0);
                                            }
                                            if (saveResult < 0)
                                            {
                                                list.Items.Add(saveError);
                                            }
                                            if (checkBox1.Checked)
                                            {
                                                itm.EnsureVisible();
                                            }
                                        };
                                        list.Invoke(dg);
                                    }
                                    Thread.Sleep(100);
                                    try
                                    {
                                        SaveF1DataToFile(cp, cach,ItemCount);               //Save log file
                                    }
                                    catch
                                    {
                                        // The fallback runs only when receive.dat does not exist:
                                        // it creates the file empty as UTF-16 text and retries
                                        // with no payload, so data.bin is not written on this
                                        // path.
                                        if (!File.Exists(Application.StartupPath + "\\receive.dat"))
                                        {
                                            File.WriteAllText(Application.StartupPath + "\\receive.dat", "", Encoding.Unicode);
                                            try
                                            {
                                                SaveF1DataToFile(cp, null, ItemCount);               //Save log file
                                            }
                                            catch
                                            { }
                                        }
                                    }
                                    // The positive reply needs a bound route and a time that
                                    // DateTime accepted, and echoes the same six timestamp bytes
                                    // as test mode; every other case is answered with the two
                                    // bytes F1 F2.
                                    if (RouteID > 0 && cp.m_Result >= 0)
                                    {
                                        ShowInfo("Sending Respones information...");
                                        byte[] rcv = { 0x49, 0x6E, rcdata[24], rcdata[25], rcdata[26], rcdata[27], rcdata[28], rcdata[29] };
                                        client.Send(rcv);
                                        ShowInfo("Sent.");
                                    }
                                    else
                                    {
                                        if (RouteID == 0)
                                        {
                                            ShowInfo("R0: Data received, but device " + DeviceID + " is not binded");
                                        }
                                        if (cp.m_Result < 0)
                                        {
                                            ShowInfo("Err:" + cp.m_Description);
                                        }
                                        client.Send(new byte[] { 0xF1, 0xF2 });
                                    }
                                }
                                else
                                {
                                    ShowInfo("Data error: effective length too short, length=" + cach.Length);
                                }
                                #endregion
                            }
                            else if (FID == 69 && rcdata.Length >= 180)                     //alert
                            {
                                #region Alarm
                                ShowInfo("Alarm...");
                                // Cards are read big-endian at fixed frame offsets, person at 10
                                // to 13 and spot at 18 to 21, as eight uppercase hex digits. The
                                // shift is on int, so a first byte of 0x80 or more gives a
                                // negative long whose hex has 16 digits, and keeping the last
                                // eight restores the bytes: 80 00 00 01 gives FFFFFFFF80000001,
                                // then 80000001.
                                long PersonCard = rcdata[10] << 24 | rcdata[11] << 16 | rcdata[12] << 8 | rcdata[13];
                                string PCard = PersonCard.ToString("x").ToUpper();
                                if (PCard.Length > 8)
                                {
                                    PCard = PCard.Substring(PCard.Length - 8, 8);
                                }
                                if (PCard.Length < 8)
                                {
                                    // Short values are zero-padded on the left, so 00 00 12 34
                                    // gives 00001234.
                                    PCard = new string('0', 8 - PCard.Length) + PCard;
                                }
                                long SpotCard = rcdata[18] << 24 | rcdata[19] << 16 | rcdata[20] << 8 | rcdata[21];
                                string SCard = SpotCard.ToString("x").ToUpper();
                                if (SCard.Length > 8)
                                {
                                    SCard = SCard.Substring(SCard.Length - 8, 8);
                                }
                                if (SCard.Length < 8)
                                {
                                    SCard = new string('0', 8 - SCard.Length) + SCard;
                                }

                                // Bytes 22 to 27 hold year, month, day, hour, minute and second;
                                // the year text is 20 followed by the byte's decimal value.
                                int yy = rcdata[22];
                                int MM = rcdata[23];
                                int dd = rcdata[24];
                                int hh = rcdata[25];
                                int mm = rcdata[26];
                                int ss = rcdata[27];
                                bool IsValidTime = false;
                                DateTime alarmTime;
                                IsValidTime = DateTime.TryParse(string.Format("20{0}-{1}-{2} {3}:{4}:{5}", yy, MM, dd, hh, mm, ss), out alarmTime);
                                // A string that does not parse, or parses to a year of 2000 or
                                // earlier, is replaced by the server's current time.
                                if (!IsValidTime||alarmTime.Year <= 2000)
                                {
                                    alarmTime = DateTime.Now;
                                }
                                dgHandler dg1 = delegate()
                                {
                                    ListViewItem itm = new ListViewItem();
                                    // The alarm row is red and leaves the patrol-time column
                                    // empty.
                                    itm.Text = "Warning";
                                    itm.Tag = "";
                                    itm.SubItems.Add(DateTime.Now.ToString());
                                    itm.SubItems.Add(client.RemoteEndPoint.ToString());
                                    itm.SubItems.Add(SCard);
                                    itm.SubItems.Add(GetSpotName(SCard));
                                    itm.SubItems.Add(PCard);
                                    itm.SubItems.Add(GetUserName(PCard));
                                    itm.SubItems.Add("");
                                    itm.SubItems.Add(receivestr);
                                    itm.ForeColor = Color.Red;
                                    itm.SubItems.Add(e.BytesTransferred.ToString());
                                    list.Items.Add(itm);
                                };
                                list.Invoke(dg1);

                                string saveError = "";
                                // Saved even when RouteID is 0 or -1. With isAlert set, no item
                                // rows are written and the receive event gets type 1. The result
                                // is not checked, and the fixed four-byte reply below is sent
                                // either way.
                                SaveF1PatrolRecord(DeviceID, RouteID, new CPatrolData() { m_PersonCard = PCard, m_SpotCard = SCard, m_PatrolTime = alarmTime }, out saveError, true);
                                Thread.Sleep(200);
                                byte[] dat = { 0x49, 0x6E, 79, 75 };
                                client.Send(dat);
                                #endregion
                            }
                            else if (rcdata.Length < 180)
                            {
                                //Error data
                                ShowMessage("Err: Data received, but it is invalid, less data length, received length=" + rcdata.Length);
                            }
                            // Checked on its own after the branches above, so any function-34
                            // frame that passed the raw save gets a time reply.
                            if (FID == 34)
                            {
                                // The reply is two header bytes, then the four year digits as
                                // separate byte values 0 to 9, then month, day, hour, minute and
                                // second as plain byte values; minute 7 is sent as byte 7.
                                byte[] reply = new byte[11];
                                reply[0] = 0x49;
                                reply[1] = 0x6E;
                                int yy = DateTime.Now.Year;
                                if(yy < 2000)
                                {
                                    yy += 2000;
                                }
                                string syy = yy.ToString();
                                reply[2] = byte.Parse(syy.Substring(0, 1));
                                reply[3] = byte.Parse(syy.Substring(1, 1));
                                reply[4] = byte.Parse(syy.Substring(2, 1));
                                reply[5] = byte.Parse(syy.Substring(3, 1));
                                reply[6] = (byte)DateTime.Now.Month;
                                reply[7] = (byte)DateTime.Now.Day;
                                reply[8] = (byte)DateTime.Now.Hour;
                                reply[9] = (byte)DateTime.Now.Minute;
                                reply[10] = (byte)DateTime.Now.Second;
                                string timeText = "";
                                // Prints the nine time bytes as decimal numbers separated by
                                // spaces.
                                for (int i = 2; i <= 10; i++)
                                {
                                    timeText = timeText + " " + reply[i].ToString();
                                }
                                Console.WriteLine(timeText);
                                client.Send(reply);
                            }
                        }
                        else
                        {
                            //Data length<180
                            dgHandler dg = delegate()
                            {
                                // Reached for clean frames of 7 to 179 unescaped bytes when test
                                // mode is off; they are only displayed, with no database write and
                                // no reply.
                                ListViewItem itm = new ListViewItem();
                                itm.Text = "!";
                                itm.SubItems.Add(DateTime.Now.ToString());
                                itm.SubItems.Add(client.RemoteEndPoint.ToString());
                                itm.SubItems.Add(receivestr);
                                itm.ForeColor = Color.Red;
                                itm.SubItems.Add(e.BytesTransferred.ToString());
                                list.Items.Add(itm);
                            };
                            list.Invoke(dg);
                        }
                    }
                    else
                    {
                        //No data(check wrong)
                        dgHandler dg = delegate()
                        {
                            // Covers every framing or checksum failure and frames of six bytes or
                            // fewer; the row keeps the raw hex for inspection.
                            ListViewItem itm = new ListViewItem();
                            itm.Text = "x";
                            itm.SubItems.Add(DateTime.Now.ToString());
                            itm.SubItems.Add(client.RemoteEndPoint.ToString());
                            itm.SubItems.Add(receivestr);
                            itm.ForeColor = Color.Red;
                            itm.SubItems.Add(e.BytesTransferred.ToString());
                            list.Items.Add(itm);
                        };

                        list.Invoke(dg);
                    }

                    // The next receive overwrites the same buffer, which is why the chunk was
                    // copied into data first; a synchronous completion runs the handler again on
                    // this thread.
                    if (!client.ReceiveAsync(e))
                        args_Completed(client, e);
                }
                else
                {
                    lock (clients)
                    {
                        // The entry is found by socket identity, and breaking right after Remove
                        // stops the foreach from going on over the changed list.
                        foreach (var i in clients)
                        {
                            if (i.ClientSocket == client)
                            {
                                clients.Remove(i);
                                break;
                            }
                        }
                    }
                    // Linger off before Shutdown, Disconnect and Close, as in args_Completed.
                    client.LingerState = new LingerOption(false, 0);
                    client.Shutdown(SocketShutdown.Both);
                    client.Disconnect(false);
                    Thread.Sleep(1);
                    client.Close();
                }
            }
            catch(Exception ex)
            {
                // Any exception while handling, send failures included, closes the socket without
                // re-arming the receive; the clients entry is left for the pruning pass in
                // ListenClient, which drops it once Connected is false.
                ShowMessage("Error:" + ex.Message, 0);
                client.Close();
            }
            return;
        }

        /// <summary>
        /// Inserts one rcData row with the raw chunk as a binary parameter; the caller passes empty
        /// card and time strings and isAgent 0. Returns 0 on success and -1 on any connection or
        /// command failure, which is also written to infoBox.
        /// </summary>
        private int SaveDataTorcData(long DeviceID, string CardID, string InspCard, string Time, int isAgent, byte[] data)
        {
            int ret = 0;
            string SQL = "";
            try
            {
                using (SqlConnection cnn = new SqlConnection())
                {
                    cnn.ConnectionString = CDatabase.CnnStr;
                    cnn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cnn;
                        try
                        {
                            SQL = string.Format("Insert Into rcData (DeviceID, CardID, InspCard, cTime, isAgent, rcData) Values "
                                + "({0}, @CardID, @InspCard, @Time, {1}, @p)",
                                DeviceID, isAgent);
                            cmd.CommandText = SQL;
                            cmd.Parameters.AddWithValue("@CardID", CardID ?? "");
                            cmd.Parameters.AddWithValue("@InspCard", InspCard ?? "");
                            cmd.Parameters.AddWithValue("@Time", Time ?? "");
                            cmd.Parameters.AddWithValue("@p", data);
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            ret = -1;
                            ShowInfo("Err:" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ret = -1;
                ShowInfo("Err:" + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Returns the Name of the first non-removed Cards row with this card number, or an empty
        /// string when there is none or the query throws.
        /// </summary>
        private string GetSpotName(string CardID)
        {
            string ret = "";
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            try
            {
                using (SqlConnection con = new SqlConnection())
                {
                    con.ConnectionString = CDatabase.CnnStr;
                    con.Open();
                    cmd.Connection = con;
                    cmd.CommandText = "Select Name From Cards Where CardID=@CardID And Removed=0";
                    cmd.Parameters.AddWithValue("@CardID", CardID ?? "");
                    adp.SelectCommand = cmd;
                    adp.Fill(tbl);
                    if (tbl.Rows.Count > 0)
                    {
                        ret = tbl.Rows[0][0].ToString();
                    }
                    else
                    {
                        ret = "";
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // The command, adapter and table are created outside the using block, so they are
                // released here on every path.
                tbl.Clear();
                tbl.Dispose();
                adp.Dispose();
                cmd.Dispose();
            }
            return ret;
        }

        /// <summary>
        /// Returns the UserName of the first non-removed Users row holding this card, or an empty
        /// string when there is none or the query throws.
        /// </summary>
        private string GetUserName(string CardID)
        {
            string ret = "";
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            try
            {
                using (SqlConnection con = new SqlConnection())
                {
                    con.ConnectionString = CDatabase.CnnStr;
                    con.Open();
                    cmd.Connection = con;
                    cmd.CommandText = "Select UserName From Users Where CardID=@CardID And Removed=0";
                    cmd.Parameters.AddWithValue("@CardID", CardID ?? "");
                    adp.SelectCommand = cmd;
                    adp.Fill(tbl);
                    if (tbl.Rows.Count > 0)
                    {
                        ret = tbl.Rows[0][0].ToString();
                    }
                    else
                    {
                        ret = "";
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                tbl.Clear();
                tbl.Dispose();
                adp.Dispose();
                cmd.Dispose();
            }
            return ret;
        }

        private void WriteReceiveLog(long DeviceID, string msg)
        {
            using (FileStream fs = new FileStream(Application.StartupPath + "\\log_" + DeviceID + ".dat", FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                byte[] buf = System.Text.Encoding.Unicode.GetBytes(msg);
                fs.Write(buf, 0, buf.Length);
                fs.Flush();
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Appends the chunk as dash-separated hex from index 16 onward, one ASCII line per call;
        /// the caller passes only chunks of at least 183 bytes, so index 16 lies inside the array.
        /// </summary>
        public void SaveToLogFile(byte[] data)
        {
            using (FileStream fs = new FileStream(Application.StartupPath + "\\rd.dat", FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                string msg = BitConverter.ToString(data, 16) + "\r\n";
                byte[] buf = System.Text.Encoding.ASCII.GetBytes(msg);
                fs.Write(buf, 0, buf.Length);
                fs.Flush();
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Appends one UTF-16 text block to receive.dat: a tab-separated line of patrol time, spot
        /// card, person card and the current tick count passed twice through
        /// RijndaelCrypto.Encrypto, then one line of item index and value for each of the first
        /// ItemCount items. When data is given, the raw payload is appended to data.bin. Errors
        /// inside the try are swallowed.
        /// </summary>
        public int SaveF1DataToFile(CPatrolData d, byte[] data, int ItemCount = 0)
        {
            int ret = -1;
            RijndaelCrypto rc = new RijndaelCrypto();
            try
            {
                using (FileStream file = new FileStream(Application.StartupPath + "\\receive.dat", FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    string msg = d.m_PatrolTime.ToString() + "\t"
                        + d.m_SpotCard + "\t"
                        + d.m_PersonCard + "\t"
                        + rc.Encrypto(rc.Encrypto(DateTime.Now.Ticks.ToString())) + "\r\n";
                    // ItemCount must not exceed the 15 entries that GenPatrolData creates in
                    // m_ItemData.
                    for (int i = 0; i < ItemCount; i++)
                    {
                        msg += d.m_ItemData[i].ItemNameIndex + "\t" + d.m_ItemData[i].Value.ToString() + "\r\n";
                    }
                    byte[] buf = System.Text.Encoding.Unicode.GetBytes(msg);
                    file.Write(buf, 0, buf.Length);
                    file.Flush();
                    file.Close();
                    file.Dispose();
                }
                if (data != null)
                {
                    using (FileStream fs = new FileStream(Application.StartupPath + "\\data.bin", FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Flush();
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Works like SaveF1PatrolRecord but writes only an rcOrigin row, with no duplicate check,
        /// item rows, receive event or SaveLock. The new ID is computed only to confirm the table
        /// can be read and is not inserted. Returns 0 when saved, -1 for an unusable patrol time
        /// and -2 with the message in ret on error.
        /// </summary>
        public int SaveF1PatrolRecordNoRepeatCheck(int DeviceID, long RouteID, CPatrolData rcs, out string ret, bool isAlert = false)
        {
            int result = -1;
            SqlCommand cmd = new SqlCommand();
            long ID = 0;
            bool OK = false;
            bool reIdentitied = false;
            int result1 = 0;
            DateTime dt;
            ret = "";
            // The loop runs while j is 0 or less: success sets j to 1 and ends it, and any failure
            // sets j to -1 and retries, up to 50 attempts, including for a bad patrol time that
            // cannot change between attempts.
            for (int i = 0, j = 0; i < 50 && j <= 0; i++)
            {
                result1 = 0;
                result = 0;
                reIdentitied = false;
                try
                {
                    using (SqlConnection cnn = new SqlConnection())
                    {

                        cnn.ConnectionString = CDatabase.CnnStr;
                        cnn.Open();
                        cmd.Connection = cnn;

                        // The time is round-tripped through its string form and must fall after
                        // the year 2000.
                        OK = DateTime.TryParse(rcs.m_PatrolTime.ToString(), out dt);
                        if (OK && dt.Year > 2000)
                        {
                            ID = GetNewIDEx(cnn, "rcOrigin", "OriginID");
                            if (ID > 0)
                            {
                                cmd.CommandText = "INSERT INTO [rcOrigin] ([CardID], [PatrolMan], [Time], [MeterID], [RouteID], isAgent, Comments) VALUES (@SpotCard, @PersonCard, '"
                                + rcs.m_PatrolTime.ToString()
                                + "'," + DeviceID
                                + "," + RouteID
                                + "," + rcs.m_Agent
                                + ", @Comments)";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@SpotCard", rcs.m_SpotCard ?? "");
                                cmd.Parameters.AddWithValue("@PersonCard", rcs.m_PersonCard ?? "");
                                cmd.Parameters.AddWithValue("@Comments", rcs.m_Description ?? "");
                                cmd.ExecuteNonQuery();
                                result = 0;
                                j = 1;
                                reIdentitied = false;
                            }
                            else
                            {
                                result = -2;
                                ret = "Origin ID Error";
                                j = -1;
                                result1 = -2;
                            }
                        }
                        else
                        {
                            result1 = -2;
                            reIdentitied = true;
                            j = -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = -2;
                    ret = ex.Message;
                    j = -1;
                }
                finally
                {
                    cmd.Dispose();
                }
            }
            // A bad time gives result1 + 1 = -1 after the loop, which sets it apart from the -2 of
            // database errors.
            if (reIdentitied)
            {
                result = result1 + 1;
            }
            return result;
        }

        /// <summary>
        /// Saves one decoded record as an Origin row keyed by a max-plus-one OriginID, then, for
        /// patrols, one OriginData row per configured item, and finally a ReceiveEvent row linking
        /// it to the device. Returns 0 when saved or when a matching row already exists, -1 when
        /// the patrol time is unusable, and -2 with the message in ret when the ID or SQL fails.
        /// Retries follow the same j scheme as the method above.
        /// </summary>
        public int SaveF1PatrolRecord(int DeviceID, long RouteID, CPatrolData rcs, out string ret,bool isAlert = false)
        {
            int result = -1;
            SqlCommand cmd = new SqlCommand();
            CItemData[] rcd;
            long ID = 0;
            bool OK = false;
            bool reIdentitied = false;
            int result1 = 0;
            DateTime dt;
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            ret = "";
            for (int i = 0, j = 0; i < 50 && j <= 0; i++)
            {
                result1 = 0;
                result = 0;
                reIdentitied = false;
                try
                {
                    // One record at a time: a new ID is the highest one plus 1.
                    lock (SaveLock)
                    using (SqlConnection cnn = new SqlConnection())
                    {

                        cnn.ConnectionString = CDatabase.CnnStr;
                        cnn.Open();
                        cmd.Connection = cnn;

                        int ItemCount = 0;
                        OK = DateTime.TryParse(rcs.m_PatrolTime.ToString(), out dt);
                        if (OK && dt.Year > 2000)
                        {
                            // Duplicate check: a record resent with the same spot card, time text
                            // and device number is found here and skipped with result 0, so
                            // resends do not create a second row.
                            cmd.CommandText = "Select OriginID From Origin Where CardID=@SpotCard And [Time]='" + dt.ToString() + "' And MeterID=" + DeviceID;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@SpotCard", rcs.m_SpotCard ?? "");
                            adp.SelectCommand = cmd;
                            adp.Fill(tbl);
                            if (tbl.Rows.Count == 0)
                            {
                                // GetNewIDEx reads on this open connection; while SaveLock is
                                // held, no other call of this method in the process can take the
                                // same ID between that read and the insert.
                                ID = GetNewIDEx(cnn, "Origin", "OriginID");
                                if (ID > 0)
                                {
                                    cmd.CommandText = "INSERT INTO [Origin] ([OriginID], [CardID], [PatrolMan], [Time], [MeterID], [RouteID], isAgent, Comments) VALUES ("
                                    + ID + ", @SpotCard, @PersonCard, '"
                                    + rcs.m_PatrolTime.ToString()
                                    + "'," + DeviceID
                                    + "," + RouteID
                                    + "," + rcs.m_Agent
                                    + ", @Comments)";
                                    cmd.Parameters.AddWithValue("@PersonCard", rcs.m_PersonCard ?? "");
                                    cmd.Parameters.AddWithValue("@Comments", rcs.m_Description ?? "");
                                    cmd.ExecuteNonQuery();
                                    // ReceiveID is taken before the item rows are written but is
                                    // only used in the final ReceiveEvent insert.
                                    long ReceiveID = GetNewIDEx(cnn, "ReceiveEvent", "ReceiveID");
                                    
                                    if (!isAlert)
                                    {
                                        // The item count is looked up again from the route
                                        // configuration, and only the first ItemCount decoded
                                        // items are written, each as item index and value.
                                        ItemCount = GetItemCount(DeviceID, rcs.m_SpotCard);
                                        rcd = rcs.m_ItemData.ToArray();
                                        for (int k = 0; k < ItemCount; k++)
                                        {
                                            cmd.CommandText = "INSERT INTO [OriginData] ([OriginID],[ItemID],[PatrolData]) VALUES ("
                                                + ID + ","
                                                + rcd[k].ItemNameIndex + ","
                                                + rcd[k].Value + ")";
                                            cmd.ExecuteNonQuery();
                                        }
                                        cmd.CommandText = string.Format("Insert Into ReceiveEvent (ReceiveID, ReceiveTime, OriginID, DeviceID) Values " +
                                            "({0}, '{1}', {2}, {3})", 
                                            ReceiveID,
                                            DateTime.Now.ToString(),
                                            ID,
                                            DeviceID
                                            );
                                    }
                                    else
                                    {
                                        // Alerts write no item rows and mark the event with
                                        // EventType 1; the patrol insert above leaves EventType
                                        // out.
                                        cmd.CommandText = string.Format("Insert Into ReceiveEvent (ReceiveID, ReceiveTime, OriginID, DeviceID, EventType) Values " +
                                            "({0}, '{1}', {2}, {3}, {4})",
                                            ReceiveID,
                                            DateTime.Now.ToString(),
                                            ID,
                                            DeviceID,
                                            1
                                            );
                                    }
                                    cmd.ExecuteNonQuery();
                                    result = 0;
                                    j = 1;
                                    reIdentitied = false;
                                }
                                else
                                {
                                    result = -2;
                                    ret = "Origin ID Error";
                                    j = -1;
                                    result1 = -2;
                                }
                            }
                            else
                            {
                                // An existing matching row counts as success and ends the retry
                                // loop.
                                result = 0;
                                j = 1;
                            }
                        }
                        else
                        {
                            result1 = -2;
                            reIdentitied = true;
                            j = -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = -2;
                    ret = ex.Message;
                    j = -1;
                }
                finally
                {
                    cmd.Dispose();
                }
            }
            if (reIdentitied)
            {
                result = result1 + 1;
            }
            return result;
        }

        private string FilterStr(string str)
        {
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Maps a device to its route through Meters joined to Route. Returns the first match's
        /// RouteID and route name, 0 with an empty name when the device has no row, and -1 with an
        /// empty name when the query or parsing throws.
        /// </summary>
        private long GetRouteID(long DeviceID, out string RouteName)
        {
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            long ID = 0;
            try
            {
                using (SqlConnection cnn = new SqlConnection())
                {
                    cnn.ConnectionString = CDatabase.CnnStr;
                    cnn.Open();
                    cmd.Connection = cnn;
                    cmd.CommandText = "select Meters.MeterID,Meters.RouteID,Route.Name " +
                        " from Meters inner join Route on Meters.RouteID=Route.RouteID Where Meters.MeterID=" + DeviceID;
                    adp.SelectCommand = cmd;
                    adp.Fill(tbl);
                    if (tbl.Rows.Count > 0)
                    {
                        ID = long.Parse(tbl.Rows[0]["RouteID"].ToString());
                        RouteName = tbl.Rows[0]["Name"].ToString();
                    }
                    else
                    {
                        ID = 0;
                        RouteName = "";
                    }
                }
            }
            catch (Exception)
            {
                ID = -1;
                RouteName = "";
            }
            finally
            {
                tbl.Clear();
                tbl.Dispose();
                cmd.Dispose();
                adp.Dispose();
            }
            return ID;
        }

        /// <summary>
        /// Reads the whole column in descending order and returns the top value plus one: a highest
        /// ID of 41 gives 42, an empty table gives 1, and a failure gives -1 + 1 = 0, which callers
        /// reject with their ID &gt; 0 check. It works on the caller's open connection and leaves
        /// it open.
        /// </summary>
        private long GetNewIDEx(SqlConnection cnn, string TableName, string FieldName)
        {
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            long ID = 0;
            try
            {
                cmd.Connection = cnn;
                cmd.CommandText = string.Format("Select [{0}] From [{1}] Order by [{2}] DESC", FieldName, TableName, FieldName);
                adp.SelectCommand = cmd;
                adp.Fill(tbl);
                if (tbl.Rows.Count > 0)
                {
                    ID = long.Parse(tbl.Rows[0][FieldName].ToString());
                }
                else
                {
                    ID = 0;
                }
            }
            catch (Exception)
            {
                ID = -1;
            }
            finally
            {
                tbl.Clear();
                tbl.Dispose();
                adp.Dispose();
                cmd.Dispose();
            }
            return ++ID;
        }

        /// <summary>
        /// Decodes a payload of at least 174 bytes into pd. Bytes 0 to 1 hold flags, 2 to 3 a short
        /// person card, 6 to 9 the person card, 14 to 17 the spot card and 18 to 23 the time,
        /// followed by 15 item records of 10 bytes from offset 24. m_Result is set to -1 for a null
        /// or short payload and to -2 for a time DateTime rejects, and decoding stops there in both
        /// cases.
        /// </summary>
        public void GenPatrolData(byte[] Data, out CPatrolData pd)
        {
            int tempValue = 0;
            uint SpotCard = 0, PersonCard = 0;
            pd = new CPatrolData();
            if (Data == null || Data.Length < 174)
            {
                pd.m_Result = -1;
                pd.m_Description = "Data contains error";
                return;
            }
            // Any nonzero flag word marks a fingerprint check and takes bit 1 as m_Agent, so flags
            // 00 03 give m_Agent 2; a zero word leaves m_Agent as constructed.
            tempValue = Data[0] * 256 + Data[1];
            if (tempValue != 0)
            {
                pd.m_isFingerCheck = true;
                pd.m_Agent = tempValue & 0x02;
            }
            else
            {
                pd.m_isFingerCheck = false;
            }
            string strCard = "";
            // Four bytes big-endian, printed as eight uppercase hex digits: 00 0A BC DE gives
            // 000ABCDE.
            SpotCard = (uint)Data[14] * 256 * 256 * 256 + (uint)Data[15] * 256 * 256 + (uint)Data[16] * 256 + Data[17];
            strCard = Convert.ToString(SpotCard, 16);
            if (strCard.Length < 8)
            {
                strCard = new string('0', 8 - strCard.Length) + strCard;
            }
            pd.m_SpotCard = strCard.ToUpper();
            PersonCard = (uint)Data[6] * 256 * 256 * 256 + (uint)Data[7] * 256 * 256 + (uint)Data[8] * 256 + Data[9];
            // When the four-byte person card is zero, the two-byte number at offsets 2 and 3 is
            // used instead, so 12 34 gives 00001234.
            if (PersonCard == 0)
            {
                PersonCard = (uint)Data[2] * 256 + Data[3];
            }
            strCard = Convert.ToString(PersonCard, 16);
            if (strCard.Length < 8)
            {
                strCard = new string('0', 8 - strCard.Length) + strCard;
            }
            pd.m_PersonCard = strCard.ToUpper();
            int yy = 0;
            int mm = 0;
            int dd = 0;
            int hh = 0;
            int min = 0;
            int ss = 0;
            int yy0 = 0;
            int mm0 = 0;
            int dd0 = 0;
            int hh0 = 0;
            int min0 = 0;
            int ss0 = 0;
            yy = Data[18];
            // The year byte is an offset from 2000. An out-of-range month or day becomes 1 and an
            // out-of-range hour, minute or second becomes 0, so month 13 is read as January; the
            // raw values are kept in the *0 variables for the error text.
            yy += 2000;
            yy0 = yy;
            mm0 = Data[19];
            if (mm0 < 1 || mm0 > 12)
            {
                mm = 1;
            }
            else
            {
                mm = mm0;
            }
            dd0 = Data[20];
            if (dd0 < 1 || dd0 > 31)
            {
                dd = 1;
            }
            else
            {
                dd = dd0;
            }
            hh0 = Data[21];
            if (hh0 < 0 || hh0 > 23)
            {
                hh = 0;
            }
            else
            {
                hh = hh0;
            }
            min0 = Data[22];
            if (min0 < 0 || min0 > 59)
            {
                min = 0;
            }
            else
            {
                min = min0;
            }
            ss0 =Data[23];
            if (ss0 < 0 || ss0 > 59)
            {
                ss = 0;
            }
            else
            {
                ss = ss0;
            }
            DateTime dt;
            try
            {
                // In-range fields can still form an impossible date, such as day 31 in a 30-day
                // month; the server time is then used, and m_Result becomes -2 with the raw fields
                // in m_Description.
                dt = new DateTime(yy, mm, dd, hh, min, ss);
                pd.m_PatrolTime = dt;
            }
            catch (Exception)
            {
                pd.m_PatrolTime = DateTime.Now;
                pd.m_Description = "Patrol time is error, the origin date is:" + yy0.ToString() + "-" + mm0.ToString() + "-" + dd0.ToString()
                    + " " + hh0.ToString() + ":" + min0.ToString() + ":" + ss0.ToString();
                pd.m_Result = -2;
                return;
            }
            int TempIndex = 24;
            int Index = 0;
            double dblValue = 0;
            bool isLogicItem = false;
            pd.m_ItemData = new List<CItemData>();
            // Offsets 24, 34 and so on up to 164 give exactly 15 items.
            for (; TempIndex < 174; TempIndex += 10)
            {
                pd.m_ItemData.Add(new CItemData());
                // A nonzero first word marks a logic item whose value is the single byte at offset
                // 4; otherwise offsets 4 to 7 hold a signed 32-bit whole part and 8 to 9 a
                // fraction in ten-thousandths.
                tempValue = Data[TempIndex] * 256 + Data[TempIndex + 1];
                if (tempValue > 0)
                {
                    isLogicItem = true;
                }
                else
                {
                    isLogicItem = false;
                }
                pd.m_ItemData[Index].isLogicItem = isLogicItem;
                tempValue = Data[TempIndex + 2] * 256 + Data[TempIndex + 3];
                pd.m_ItemData[Index].ItemNameIndex = tempValue;
                if (isLogicItem)
                {
                    //Logic item
                    pd.m_ItemData[Index].Value = Data[TempIndex + 4];
                }
                else
                {
                    // The 32-bit arithmetic wraps, so FF FF FF FE reads as -2. With fraction bytes
                    // 13 88 (5000), a whole part of 12 gives 12.5 and -2 gives -2 - 0.5 = -2.5, so
                    // the fraction always moves the value away from zero.
                    tempValue = Data[TempIndex + 4] * 256 * 256 * 256 + Data[TempIndex + 5] * 256 * 256 + Data[TempIndex + 6] * 256 + Data[TempIndex + 7];
                    dblValue = Data[TempIndex + 8] * 256 + Data[TempIndex + 9];
                    dblValue = dblValue / 10000;
                    if (tempValue >= 0)
                        dblValue = dblValue + tempValue;
                    else
                        dblValue = tempValue - dblValue;
                    pd.m_ItemData[Index].Value = dblValue;
                }
                Index++;
            }
        }

        /// <summary>
        /// Counts the check items configured for the spot on the device's route. RouteCheckItem
        /// rows are tied to the device through Meters and to the spot through non-removed Cards,
        /// grouped per locus, and filtered to this device and card. Returns the first group's
        /// count, or 0 when nothing matches, the count is empty, or the query throws.
        /// </summary>
        private int GetItemCount(int DeviceID, string SpotCard)
        {
            int ret = 0;
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter adp = new SqlDataAdapter();
            DataTable tbl = new DataTable();
            try
            {
                using (SqlConnection con = new SqlConnection())
                {
                    DataRow dr;
                    con.ConnectionString = CDatabase.CnnStr;
                    con.Open();
                    cmd.Connection = con;
                    cmd.CommandText = string.Format(
                        "SELECT COUNT(RouteCheckItem.ItemID) AS ItemCount FROM RouteCheckItem INNER JOIN Meters ON RouteCheckItem.RouteID = Meters.RouteID LEFT OUTER JOIN (SELECT ID, CardID FROM Cards WHERE (Removed = 0)) AS a ON RouteCheckItem.LocusID = a.ID GROUP BY RouteCheckItem.LocusID, RouteCheckItem.RouteID, a.CardID, Meters.MeterID HAVING (Meters.MeterID = {0}) and a.cardid=@SpotCard",
                        DeviceID
                        );
                    cmd.Parameters.AddWithValue("@SpotCard", SpotCard ?? "");
                    adp.SelectCommand = cmd;
                    adp.Fill(tbl);
                    if (tbl.Rows.Count > 0)
                    {
                        dr = tbl.Rows[0];
                        if (dr[0].ToString().Length == 0)
                        {
                            ret = 0;
                        }
                        else
                        {
                            ret = int.Parse(dr[0].ToString());
                        }
                    }
                    else
                    {
                        ret = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowInfo("Err:" + ex.Message);
                ret = 0;
            }
            finally
            {
                tbl.Clear();
                tbl.Dispose();
                adp.Dispose();
                cmd.Dispose();
            }
            return ret;
        }

        private void UnPackage(byte[] data)
        {
        }

        private byte[] Package(int Target, byte FID, byte[] data)
        {
            byte[] ret = new byte[10];
            List<byte> rcs = new List<byte>();
            rcs.Add(0x7F);
            byte[] sTargetCode = ToByteArray((short)Target);
            rcs.Add(sTargetCode[0]);
            rcs.Add(sTargetCode[1]);
            rcs.Add(FID);
            return ret;
        }

        private byte[] CombineBytes(int len,params byte[][] bytes)
        {
            byte[] rcs = new byte[len + 2];
            int j = 1;
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i].CopyTo(rcs, j);
                j += bytes[i].Length;
            }
            rcs[0] = 0x7F;
            rcs[len + 1] = 0x7F;
            return rcs;
        }

        private byte[] ToByteArray(string str)
        {
            return GetStringBytes(str);
        }

        private byte[] ToByteArray(string str, int FixLen, char FillWithChar, bool AppendToTail)
        {
            byte[] ret = GetStringBytes(str);
            byte[] rcs = new byte[FixLen];
            if (ret.Length >= FixLen)
            {
                Array.Copy(ret, 0, rcs, 0, FixLen);
            }
            else
            {
                if (AppendToTail)
                {
                    ret.CopyTo(rcs, 0);
                    for (int i = ret.Length; i < FixLen; i++)
                    {
                        rcs[i] = (byte)FillWithChar;
                    }
                }
                else
                {
                    Array.Copy(ret, 0, rcs, FixLen - ret.Length, ret.Length);
                    for (int i = 0; i < FixLen - ret.Length; i++)
                    {
                        rcs[i] = (byte)FillWithChar;
                    }
                }
            }
            return rcs;
        }

        private byte[] GetStringBytes(string s)
        {
            List<byte> rcs = new List<byte>();
            byte[] by = System.Text.Encoding.Unicode.GetBytes(s);
            for (int i = 0; i < by.Length; i++)
            {
                if(by[i] !=0)
                {
                    rcs.Add(by[i]);
                }
            }
            return rcs.ToArray();
        }

        private byte[] ToByteArray(short value)
        {
            byte[] sValue = BitConverter.GetBytes(value);
            byte[] rcs = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                rcs[1 - i] = sValue[i];
            }
            return rcs;
        }

        private byte[] ToByteArray(int value)
        {
            byte[] sValue = BitConverter.GetBytes(value);
            return new byte[] { sValue[3], sValue[2], sValue[1], sValue[0] };
        }

        private byte[] ToByteArray(byte value)
        {
            return new byte[] { value };
        }

        /// <summary>
        /// Callback for the BeginReceive style of receiving, working on the shared data field. It
        /// shows the whole 1000-byte buffer with a timestamp, answers a buffer starting 7F 7F with
        /// 7F 7F, and answers anything else with the ASCII bytes REPLY followed by the full buffer.
        /// </summary>
        protected void ReceiveEnd(IAsyncResult ar)
        {
            Socket client = (Socket)ar.AsyncState;
            client.EndReceive(ar);
            string receivestr = DateTime.Now.ToString() + "    " + BitConverter.ToString(data);
            dgHandler dg = delegate()
            {
                list.Items.Add(receivestr);
            };
            list.Invoke(dg);
            if (data[0] == 0x7F && data[1] == 0x7F)
            {
                //心跳包
                client.Send(new byte[] { 0x7F, 0x7F });
            }
            else
            {
                List<byte> bytes = new List<byte>();
                bytes.Add((byte)'R');
                bytes.Add((byte)'E');
                bytes.Add((byte)'P');
                bytes.Add((byte)'L');
                bytes.Add((byte)'Y');
                foreach (byte b in data)
                {
                    bytes.Add(b);
                }
                client.Send(bytes.ToArray());
            }
            // Starts the next receive into the same buffer with this method as the callback again,
            // so the cycle continues until an exception ends it.
            client.BeginReceive(data, 0, data.Length, SocketFlags.None, new AsyncCallback(ReceiveEnd), client);
        }
    }
}
