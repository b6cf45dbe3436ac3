/*
 * Accepts TCP connections from devices, reads each one asynchronously and stores the patrol
 * records they send in SQL Server. ListenClient blocks on Accept in a loop, adds each socket to
 * clients and starts a ReceiveAsync, whose completion goes through args_Completed to
 * OnReceiveData. OnReceiveData unframes the bytes with GetPackage and decodes function 0x23 bodies
 * with GenPatrolData. Holding the lock on CDatabase.cnn, it then looks up the route and writes the
 * record with SaveF1PatrolRecord. Results go to the ListView and NotifyIcon through Invoke,
 * because the receive callbacks run on I/O threads. The server, clients, list and notifyIcon
 * fields must be set before ListenClient runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;


namespace WebPatrolServer8
{
	#region 守護線程
	// 線程類(用於循環監聽客戶端的連接請求)
	/// <summary>
	/// 系統監聽線程，監聽客戶端請求。
	/// </summary>
	public class Listen
	{
		/// <summary>
		/// ListenClient calls Accept on this socket, so it must already be bound and listening.
		/// </summary>
		public Socket server;
		/// <summary>
		/// Also serves as the lock object. ListenClient adds and prunes entries, and OnReceiveData
		/// removes a socket when its peer closes.
		/// </summary>
		public List<ClientInfo> clients;

		// 該成員變量是否應該停止。
		private bool _ShouldStop;

		/// <summary>
		/// Used only by ReceiveEnd, and shared by every socket that callback serves.
		/// </summary>
		private byte[] data;

		/// <summary>
		/// Its Invoke marshals UI updates from the I/O threads that run the receive callbacks.
		/// </summary>
		public ListView list;

		public NotifyIcon notifyIcon;

		public RichTextBox rct;

		public Listen()
		{
			data = new byte[1000];
		}

		public delegate void dgHandler();

		/// <summary>
		/// 要求停止線程
		/// </summary>
		public void RequestStop()
		{
			// The flag is checked only at the top of the accept loop, so ListenClient stops after
			// Accept next returns, not at once.
			this._ShouldStop = true;
		}

		public void ListenClient()
		{
			while (!this._ShouldStop)
			{
				Socket client = this.server.Accept();
				ClientInfo ci = new ClientInfo();
				ci.ClientSocket = client;
				ci.fromIP = client.RemoteEndPoint;
				ci.LoginTime = DateTime.Now;
				lock (clients)
				{
					clients.Add(ci);

					// Walks backwards so that removing an entry doesn't shift the ones still to be
					// visited; sockets no longer Connected are closed and dropped on every accept.
					for (int i = clients.Count - 1; i >= 0; i--)
					{
						if (!clients[i].ClientSocket.Connected)
						{
							clients[i].ClientSocket.Close();
							clients.Remove(clients[i]);
						}
					}
				}

				// Each client gets its own event args and 1000-byte buffer. Each completed receive
				// is parsed on its own, so a frame is decoded only if it arrives whole within one
				// receive.
				SocketAsyncEventArgs args = new SocketAsyncEventArgs();
				args.UserToken = client;
				args.RemoteEndPoint = client.RemoteEndPoint;
				args.SetBuffer(new byte[1000], 0, 1000);
				args.Completed += new EventHandler<SocketAsyncEventArgs>(args_Completed);
				// ReceiveAsync returns false when it finished at once, and then Completed is not
				// raised, so the handler is called directly.
				if (!client.ReceiveAsync(args))
					args_Completed(client, args);
			}
		}

		/// <summary>
		/// Routes a completed operation by its kind; the socket is taken from UserToken, not from
		/// sender.
		/// </summary>
		void args_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (e != null)
			{
				Socket clientSocket = e.UserToken as Socket;

				switch (e.LastOperation)
				{
					case SocketAsyncOperation.Disconnect:
						clientSocket.LingerState = new LingerOption(false, 0);
						clientSocket.Disconnect(false);
						clientSocket.Close();
						break;
					case SocketAsyncOperation.Receive:
						OnReceiveData(clientSocket, e.Buffer, e);
						break;
					default:
						break;
				}
			}
		}

		#region 数据处理
		/// <summary>
		/// 拆包数据
		/// </summary>
		/// <param name="data">原始数据</param>
		/// <param name="Result"></param>
		/// <returns></returns>
		private byte[] GetPackage(byte[] data, out int Result)
		{
			List<byte> pack = new List<byte>();
			// Status is 0 while waiting for the 0x7F head, 1 inside the frame and 2 once the tail
			// 0x7F is seen.
			int Status = 0;
			int i = 0;
			int frameSum = 0;
			int sumCheck = 0;

			i = 0;
			// Stops one byte short so the escape test can read data[i + 1]; the last byte is
			// handled after the loop.
			while (i < data.Length - 1)
			{
				if (Status == 0 && data[i] == 0x7F)
				{
					pack.Add(data[i]);
					Status = 1;
					i++;
				}
				else if (Status == 1 && data[i] != 0x7F)
				{
					// In the body, 0x7E 0x5E stands for 0x7F and 0x7E 0x5D for 0x7E; the unescaped
					// byte is both stored and summed.
					if (data[i] == 0x7E && data[i + 1] == 0x5E)
					{
						sumCheck += 0x7F;
						pack.Add(0x7F);
						i += 2;
					}
					else if (data[i] == 0x7E && data[i + 1] == 0x5D)
					{
						sumCheck += 0x7E;
						pack.Add(0x7E);
						i += 2;
					}
					else
					{
						sumCheck += data[i];
						pack.Add(data[i]);
						i++;
					}
				}
				else if (Status == 1 && data[i] == 0x7F)
				{
					pack.Add(data[i]);
					Status = 2;
					break;
				}
				else
					i++;
			}

			// Catches a tail 0x7F in the final byte, which the loop never visits.
			if (i < data.Length && Status == 1 && data[i] == 0x7F)
			{
				Status = 2;
				pack.Add(data[i]);
			}

			if (pack.Count > 3)
			{
				// The two bytes before the tail are a big-endian checksum. They were summed as
				// body bytes and are taken out here, leaving the 16-bit sum of the rest of the
				// body. Example: 7F 00 01 23 00 24 7F sums to 0x48; removing 0x00 and 0x24 leaves
				// 0x24, which equals frameSum 0x0024, so Result is 0.
				frameSum = (pack[pack.Count - 3] << 8) | pack[pack.Count - 2];
				sumCheck = (sumCheck - pack[pack.Count - 3] - pack[pack.Count - 2]) & 0xffff;
				Result = 0;
				// Result codes are 0 good, 1 no tail, 2 checksum mismatch and 3 three bytes or
				// fewer collected. Code 2 is set last, so it wins over 1.
				if (Status != 2)
					Result = 1;    //非標准數據包，無0x7F包尾
				if (frameSum != sumCheck)
					Result = 2;    //數據校驗不一致
			}
			else
				Result = 3; //違法數據

			// The returned frame keeps its head and tail and holds unescaped bytes.
			return pack.ToArray();
		}

		private void OnReceiveData(Socket client, byte[] dt, SocketAsyncEventArgs e)
		{
			// Zero bytes transferred means the peer closed the connection, which the else branch
			// handles.
			if (e.BytesTransferred > 0)
			{
				// Copies only this receive's bytes, because the 1000-byte buffer may still hold
				// older data beyond them.
				byte[] subpack = new byte[e.BytesTransferred];
				byte[] pack;

				Array.Copy(dt, subpack, e.BytesTransferred);
				int Result = 0;
				pack = GetPackage(subpack, out Result);
				string receivestr = BitConverter.ToString(pack);
				//接收處理
				if (pack.Length > 6)
				{
					if (Result == 0)
					{
						// Frame layout: byte 0 is the head, bytes 1-2 the device ID (big-endian),
						// byte 3 the function code, byte 5 the body length, and the body starts at
						// byte 6.
						int device = (pack[1] << 8) | pack[2];
						int fid = pack[3];
						switch (fid)
						{
							case 0x23:
								//巡檢數據
								CPatrolData cpd = new CPatrolData();
								// The length is capped at what the frame holds after byte 5.
								// GenPatrolData needs 174 bytes; with fewer it leaves m_PatrolTime
								// at its default, year 1, so SaveF1PatrolRecord stores nothing.
								byte[] vdata = new byte[Math.Min(pack[5], pack.Length - 6)];         //數據正文
								Array.Copy(pack, 6, vdata, 0, vdata.Length);
								GenPatrolData(vdata, out cpd);
								long RouteID = 0;
								// One record at a time: the meters share CDatabase.cnn, and a new ID
								// is the highest one plus 1.
								lock (CDatabase.cnn)
								{
									int itemCount = GetItemCount(device, cpd.m_SpotCard);
									// GetRouteID gives 0 when the meter has no row and -1 when the
									// query fails; only a positive route is saved.
									RouteID = GetRouteID(device);
									if (RouteID > 0)
									{
										SaveF1PatrolRecord(device, RouteID, cpd);
									}
								}

								dgHandler sndmsg = delegate
								{
									notifyIcon.ShowBalloonTip(300, "Data Receive", "Patrol Record Received", ToolTipIcon.Info);
								};
								// Invoke waits for the UI thread to run the delegate, so these
								// closures read e before the next ReceiveAsync reuses it.
								list.Invoke(sndmsg);

								dgHandler dg = delegate
								{
									ListViewItem itm = new ListViewItem();
									// Shows R0 when no route was found and R otherwise.
									itm.Text = "R" + (RouteID == 0 ? "0" : "");
									itm.Tag = cpd;              //仅用于标识
									itm.SubItems.Add(DateTime.Now.ToString());
									itm.SubItems.Add(client.RemoteEndPoint.ToString());
									itm.SubItems.Add(receivestr);
									itm.ForeColor = Color.Blue;
									itm.SubItems.Add(e.BytesTransferred.ToString());
									list.Items.Add(itm);
								};
								list.Invoke(dg);
								// Sent after every 0x23 frame that passes GetPackage's checks,
								// whether or not the record was saved.
								client.Send(new byte[] { 0x49, 0x6E });
								break;
						}

					}
					else
					{
						// Lists a frame that failed GetPackage's checks, marked "!" in red, and
						// sends no acknowledgement for it.
						dgHandler dg = delegate
						{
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

					//檢驗對時數據
					if (dt[0] == 0x7F && dt[1] == 0x7F)
					{
						// This test reads the raw receive buffer, not the unframed pack, and is
						// only reached for frames longer than 6 bytes.
						client.Send(new byte[] { 0x7F, 0x7F });
					}
					else
					{
						List<byte> bytespack = new List<byte>();
						bytespack.Add(0x52);//R
						bytespack.Add(0x45);//E
						bytespack.Add(0x50);//P
						bytespack.Add(0x4C);//L
						bytespack.Add(0x59);//Y
						for (int i = 0; i < dt.Length && i < e.BytesTransferred; i++)
							bytespack.Add(dt[i]);
					}
				}
				else
				{
					// Frames of 6 bytes or fewer are listed as "x", and nothing is sent back.
					dgHandler dg = delegate
					{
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

				// Re-arms the receive on the same event args; the same synchronous-completion rule
				// applies as in ListenClient.
				if (!client.ReceiveAsync(e))
					args_Completed(client, e);
			}
			else
			{
				//移除连接用户，保证连接数与实际在线人数一致
				lock (clients)
				{
					// The break is required: continuing a foreach after removing from clients
					// would throw.
					foreach (ClientInfo c in clients)
					{
						if (c.ClientSocket == client)
						{
							clients.Remove(c);
							break;
						}
					}
				}

				client.LingerState = new LingerOption(false, 0);
				client.Disconnect(false);
				Thread.Sleep(1);
				client.Close();
			}
		}

		/// <summary>
		/// Stores one decoded record under its route. Returns 0 when stored, and 1 when the patrol
		/// time fails to parse or its year is 2000 or earlier. Returns -1 when a matching record
		/// exists, no new OriginID could be made, or any step throws. OnReceiveData calls it while
		/// holding the lock on CDatabase.cnn.
		/// </summary>
		public int SaveF1PatrolRecord(int DeviceID, long RouteID, CPatrolData rcs)
		{
			int nError = -1;
			SqlConnection cnn = CDatabase.cnn;
			SqlCommand cmd = new SqlCommand();
			long orgID = 0;
			CItemData[] cds;
			DateTime dtGet;
			bool retFlag = false;
			bool retValue = false;
			int nRet = 0;
			SqlDataAdapter adp = new SqlDataAdapter();
			DataTable dt = new DataTable();
			try
			{
				cmd.Connection = cnn;
				int itemCount = 0;
				// Round-tripping through a string and testing the year rejects the default
				// DateTime left by a short body, and also a year byte of 0, which gives 2000.
				retValue = DateTime.TryParse(rcs.m_PatrolTime.ToString(), out dtGet);
				if (retValue && dtGet.Year>2000)
				{
					// A row with the same spot card, time and meter means the record is already
					// stored, so nothing is written and -1 is returned.
					cmd.CommandText = "Select OriginID From Origin Where CardID=@CardID And [Time]=@Time And MeterID=@MeterID";
					cmd.Parameters.AddWithValue("@CardID", rcs.m_SpotCard);
					cmd.Parameters.AddWithValue("@Time", dtGet.ToString());
					cmd.Parameters.AddWithValue("@MeterID", DeviceID);
					adp.SelectCommand = cmd;
					adp.Fill(dt);
					if (dt.Rows.Count == 0)
					{
						// GetNewIDEx returns 0 when its query fails, so a positive ID is the test
						// for success.
						orgID = GetNewIDEx(cnn,"Origin", "OriginID");
						if (orgID > 0)
						{
							// The record's rows are written in one transaction, so a failure leaves
							// none of them and the record is stored whole when it comes again.
							itemCount = GetItemCount(DeviceID, rcs.m_SpotCard);
							long ReceiveID = GetNewIDEx(CDatabase.cnn, "ReceiveEvent", "ReceiveID");
							cmd.Transaction = cnn.BeginTransaction();
							cmd.Parameters.Clear();
							cmd.CommandText = "INSERT INTO [Origin] ([OriginID], [CardID], [PatrolMan], [Time], [MeterID], [RouteID], isAgent, Comments) VALUES (@OriginID, @CardID, @PatrolMan, @Time, @MeterID, @RouteID, @isAgent, @Comments)";
							cmd.Parameters.AddWithValue("@OriginID", orgID);
							cmd.Parameters.AddWithValue("@CardID", rcs.m_SpotCard);
							cmd.Parameters.AddWithValue("@PatrolMan", rcs.m_PersonCard);
							cmd.Parameters.AddWithValue("@Time", rcs.m_PatrolTime.ToString());
							cmd.Parameters.AddWithValue("@MeterID", DeviceID);
							cmd.Parameters.AddWithValue("@RouteID", RouteID);
							cmd.Parameters.AddWithValue("@isAgent", rcs.m_Agent);
							cmd.Parameters.AddWithValue("@Comments", rcs.m_Description ?? "");
							cmd.ExecuteNonQuery();
							cds = rcs.m_ItemData.ToArray();
							// Writes only the first itemCount decoded items, and never more than
							// the 15 decoded. A count of 0 writes no item rows. Example: four
							// check items at this spot store items 0 to 3.
							for (int i = 0; i < itemCount && i < cds.Length; i++)
							{
								cmd.Parameters.Clear();
								cmd.CommandText = "INSERT INTO [OriginData] ([OriginID],[ItemID],[PatrolData]) VALUES (@OriginID, @ItemID, @PatrolData)";
								cmd.Parameters.AddWithValue("@OriginID", orgID);
								cmd.Parameters.AddWithValue("@ItemID", cds[i].ItemNameIndex);
								cmd.Parameters.AddWithValue("@PatrolData", cds[i].Value);
								cmd.ExecuteNonQuery();
							}
							cmd.Parameters.Clear();
							cmd.CommandText = "Insert Into ReceiveEvent (ReceiveID, ReceiveTime, OriginID, DeviceID) Values (@ReceiveID, @ReceiveTime, @OriginID, @DeviceID)";
							cmd.Parameters.AddWithValue("@ReceiveID", ReceiveID);
							cmd.Parameters.AddWithValue("@ReceiveTime", DateTime.Now.ToString());
							cmd.Parameters.AddWithValue("@OriginID", orgID);
							cmd.Parameters.AddWithValue("@DeviceID", DeviceID);
							cmd.ExecuteNonQuery();
							cmd.Transaction.Commit();
							nError = 0;
						}
						else
						{
							nError = -1;
						}
					}
				}
				else
				{
					nRet = 0;
					retFlag = true;
				}
			}
			catch (Exception)
			{
				nError = -1;
			}
			finally
			{
				// Disposing a transaction that wasn't committed rolls it back.
				if (cmd.Transaction != null)
					cmd.Transaction.Dispose();
				cmd.Dispose();
			}

			// Only the rejected-time branch sets retFlag, which turns the result into 1.
			if (retFlag)
				nError = nRet + 1;
			return nError;
		}

		/// <summary>
		/// Doubles each single quote, as a T-SQL string literal requires.
		/// </summary>
		private string FilterStr(string str)
		{
			return str.Replace("'", "''");
		}
		/// <summary>
		/// Reads the meter's RouteID, with the device ID concatenated into the query as a number.
		/// Returns 0 when there is no row and -1 when the query or the parse fails, for example on
		/// a NULL RouteID.
		/// </summary>
		private long GetRouteID(long DeviceID)
		{
			SqlCommand cmd = new SqlCommand();
			SqlDataAdapter adp = new SqlDataAdapter();
			DataTable dt = new DataTable();

			long retVal = 0L;

			try
			{
				cmd.Connection = CDatabase.cnn;
				cmd.CommandText = "Select RouteID From Meters Where MeterID=" + DeviceID;
				adp.SelectCommand = cmd;
				adp.Fill(dt);
				if (dt.Rows.Count > 0)
				{
					retVal = long.Parse(dt.Rows[0]["RouteID"].ToString());
				}
				else
				{
					retVal = 0;
				}
			}
			catch (Exception)
			{
				retVal = -1;
			}
			finally
			{
				dt.Clear();
				dt.Dispose();
				cmd.Dispose();
				adp.Dispose();
			}

			return retVal;
		}

		/// <summary>
		/// Reads the column in descending order and returns the first value plus 1. An empty table
		/// gives 1, and a failed query gives -1 + 1 = 0.
		/// </summary>
		private long GetNewIDEx(SqlConnection cnn, string TableName, string FieldName)
		{
			SqlCommand cmd = new SqlCommand();
			SqlDataAdapter adp = new SqlDataAdapter();
			DataTable dt = new DataTable();

			long retVal = 0L;

			try
			{
				cmd.Connection = cnn;
				cmd.CommandText = string.Format("Select [{0}] From [{1}] Order by [{2}] DESC", FieldName, TableName, FieldName);
				adp.SelectCommand = cmd;
				adp.Fill(dt);
				if (dt.Rows.Count > 0)
				{
					retVal = long.Parse(dt.Rows[0][FieldName].ToString());
				}
				else
				{
					retVal = 0;
				}
			}
			catch (Exception)
			{
				retVal = -1;
			}
			finally
			{
				dt.Clear();
				dt.Dispose();
				adp.Dispose();
				cmd.Dispose();
			}
			return retVal += 1;
		}
		/// <summary>
		/// Decodes a record body into pd. m_Result stays 0 on success, becomes -1 when fewer than
		/// 174 bytes are given, and -2 when the time can't form a date; in the last case no items
		/// are decoded.
		/// </summary>
		public void GenPatrolData(byte[] Data, out CPatrolData pd)
		{
			int tempValue = 0;
			UInt32 cardValue;

			pd = new CPatrolData();

			if (Data == null || Data.Length < 174)
			{
				pd.m_Result = -1;   //"Data contains error
				pd.m_Description = "Data contains error";
				return;
			}

			// A nonzero first word marks a fingerprint check.
			tempValue = (Data[0] << 8) + Data[1];
			if (tempValue != 0x0000)
			{
				pd.m_isFingerCheck = true;
				pd.m_Agent = tempValue & 2;
			}
			else
			{
				pd.m_isFingerCheck = false;
			}

			string strCard = "";
			// The spot card is bytes 14-17, big-endian, written as 8 uppercase hex digits.
			// Example: 00 12 AB 0C gives 0x12AB0C, hex 12ab0c, padded to 0012AB0C.
			cardValue = (UInt32)(Data[14] << 24) | (UInt32)(Data[15] << 16) | (UInt32)(Data[16] << 8) | (Data[17]);
			strCard = Convert.ToString(cardValue, 16);
			if (strCard.Length < 8)
			{
				strCard = new string('0', 8 - strCard.Length) + strCard;
			}
			pd.m_SpotCard = strCard.ToUpper();

			// For a fingerprint check the person ID is the 16-bit word at bytes 2-3; otherwise it
			// is bytes 6-9. Either way it is padded to 8 hex digits.
			if (pd.m_isFingerCheck)
			{
				cardValue = ((UInt32)(Data[2] << 8) | (Data[3]));
			}
			else
				cardValue = (UInt32)((Data[6]) << 24) | (UInt32)((Data[7]) << 16) | (UInt32)((Data[8]) << 8) | ((Data[9]));
			strCard = Convert.ToString(cardValue, 16);

			if (strCard.Length < 8)
			{
				strCard = new string('0', 8 - strCard.Length) + strCard;
			}
			pd.m_PersonCard = strCard.ToUpper();

			//Time
			int iYear = 0;
			int iMonth = 0;
			int iDay = 0;
			int iHour = 0;
			int iMin = 0;
			int iSec = 0;
			int iOrgYear = 0, iOrgMonth = 0, iOrgDay = 0, iOrgHour = 0, iOrgMin = 0, iOrgSec = 0;
			// Bytes 18-23 hold the year offset from 2000, then month, day, hour, minute and
			// second. A field out of range becomes 1 for month and day, or 0 for the rest; the raw
			// values are kept for the error text.
			iYear = Data[18];
			iYear += 2000;
			iOrgYear = iYear;
			iOrgMonth = Data[19];
			if ((iOrgMonth < 1) || (iOrgMonth > 12))
				iMonth = 1;
			else
				iMonth = iOrgMonth;
			iOrgDay = Data[20];
			if ((iOrgDay < 1) || (iOrgDay > 31))
				iDay = 1;
			else
				iDay = iOrgDay;
			iOrgHour = Data[21];
			if ((iOrgHour < 0) || (iOrgHour > 23))
				iHour = 0;
			else
				iHour = iOrgHour;
			iOrgMin = Data[22];
			if ((iOrgMin < 0) || (iOrgMin > 59))
				iMin = 0;
			else
				iMin = iOrgMin;
			iOrgSec = Data[23];
			if ((iOrgSec < 0) || (iOrgSec > 59))
				iSec = 0;
			else
				iSec = iOrgSec;

			DateTime dt;
			try
			{
				// The range checks ignore month length, so day 31 in April, or 29 February in a
				// non-leap year, still throws here. Example: 2023-04-31 gives m_PatrolTime set to
				// now and m_Result -2.
				dt = new DateTime(iYear, iMonth, iDay, iHour, iMin, iSec);
				pd.m_PatrolTime = dt;
			}
			catch (Exception)
			{
				pd.m_PatrolTime = DateTime.Now;   //返回异常
				pd.m_Description = "Patrol time is error, the origin date is:" +
					iOrgYear.ToString() + "-" + iOrgMonth.ToString() + "-" + iOrgDay.ToString() + " " +
					iOrgHour.ToString() + ":" + iOrgMin.ToString() + ":" + iOrgSec.ToString();
				pd.m_Result = -2; //"Datetime is error
				return;
			}

			int p = 24;
			int i = 0;
			double fValue = 0;
			bool isLogicItem = false;

			pd.m_ItemData = new List<CItemData>();
			// Items start at byte 24 and take 10 bytes each, giving 15 items ending at byte 174.
			// Each is a type word, an item index word, then a value.
			while (p < 174)
			{
				pd.m_ItemData.Add(new CItemData());
				tempValue = (Data[p] << 8) + Data[p + 1];  //標識類型
				if (tempValue > 0)
					isLogicItem = true;
				else
					isLogicItem = false;
				pd.m_ItemData[i].isLogicItem = isLogicItem;

				tempValue = (Data[p + 2] << 8) + Data[p + 3];    //設備項目
				pd.m_ItemData[i].ItemNameIndex = tempValue;
				if (!isLogicItem)
				{
					// For a numeric item, bytes 4-7 are a signed 32-bit integer part (the int
					// shift supplies the sign). Bytes 8-9 are a fraction in ten-thousandths,
					// applied away from zero. Example: 10 and 2340 give 10.234; -10 and 2340 give
					// -10.234.
					tempValue = (Data[p + 4] << 24) + (Data[p + 5] << 16) + (Data[p + 6] << 8) + (Data[p + 7]); //整数部分
					fValue = (Data[p + 8] << 8) + Data[p + 9];                  //小数部分
					fValue /= 10000;    //十进制化
					if (tempValue >= 0)
						fValue += tempValue; //10.234 = 10+0.234
					else
						fValue = tempValue - fValue;//-10.234 = -10-0.234

					pd.m_ItemData[i].Value = fValue;
				}
				else
				{
					// A logic item's value is the single byte at offset 4.
					pd.m_ItemData[i].Value = Data[p + 4];    //逻辑类型
				}

				i++;
				p += 10;
			}
		}

		/// <summary>
		/// 获取设备的巡查点
		/// </summary>
		/// <param name="DeviceID">设备</param>
		/// <returns></returns>
		private int GetItemCount(int DeviceID, string SpotCard)
		{
			// Counts the check items on this meter's route at the spot whose non-removed card
			// equals SpotCard. Returns 0 when no row matches, the count is empty, or the query
			// fails; a failure is also shown in a balloon. SaveF1PatrolRecord uses the count to
			// cap the item rows it writes.
			int nCount = 0;
			SqlCommand cmd = new SqlCommand();
			SqlDataAdapter adp = new SqlDataAdapter();
			DataTable dt = new DataTable();

			try
			{
				cmd.Connection = CDatabase.cnn;
				cmd.CommandText = "SELECT COUNT(RouteCheckItem.ItemID) AS ItemCount FROM RouteCheckItem INNER JOIN Meters ON RouteCheckItem.RouteID = Meters.RouteID LEFT OUTER JOIN (SELECT ID, CardID FROM Cards WHERE (Removed = 0)) AS a ON RouteCheckItem.LocusID = a.ID GROUP BY RouteCheckItem.LocusID, RouteCheckItem.RouteID, a.CardID, Meters.MeterID HAVING (Meters.MeterID = @MeterID) and a.cardid=@CardID";
				cmd.Parameters.AddWithValue("@MeterID", DeviceID);
				cmd.Parameters.AddWithValue("@CardID", (object)SpotCard ?? DBNull.Value);
				adp.SelectCommand = cmd;
				adp.Fill(dt);
				if (dt.Rows.Count > 0)
				{
					DataRow drit = dt.Rows[0];
					if (drit[0].ToString().Length == 0)
						nCount = 0;
					else
						nCount = int.Parse(drit[0].ToString());
				}
				else
				{
					nCount = 0;
				}
			}
			catch (Exception ex)
			{
				list.Invoke(new dgHandler(delegate { notifyIcon.ShowBalloonTip(300, "", ex.Message, ToolTipIcon.Error); }));
				nCount = 0;
			}
			finally
			{
				dt.Clear();
				dt.Dispose();
				adp.Dispose();
				cmd.Dispose();
			}
			return nCount;
		}
		#endregion

		private void UnPackage(byte[] data)
		{

		}

		private byte[] Package(int Target, byte FID, byte[] data)
		{
			byte[] pack = new byte[10];

			List<byte> lstByte = new List<byte>();
			lstByte.Add(0x7F);  //head
			byte[] array = ToByteArray((short)Target);
			lstByte.Add(array[0]);
			lstByte.Add(array[1]);
			lstByte.Add(FID);

			return pack;
		}

		/// <summary>
		/// Frames the pieces between 0x7F bytes. The array is len + 2 long and the pieces are
		/// copied from index 1, so their lengths must sum to len. Example: pieces of 2 and 3 bytes
		/// with len 5 give 7 bytes.
		/// </summary>
		private byte[] CombineBytes(int len, params byte[][] bytes)
		{
			byte[] rdata = new byte[len + 2];
			int pos = 1;

			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i].CopyTo(rdata, pos);
				pos += bytes[i].Length;
			}

			rdata[0] = 0x7F;
			rdata[len + 1] = 0x7F;

			return rdata;
		}

		private byte[] ToByteArray(string str)
		{
			return GetStringBytes(str);
		}

		/// <summary>
		/// Fits a string's bytes to FixLen. Longer input is cut to its first FixLen bytes. Shorter
		/// input is padded with FillWithChar on the right when AppendToTail is true, otherwise on
		/// the left. Example: "AB", 4, '0', false gives 30 30 41 42.
		/// </summary>
		private byte[] ToByteArray(string str, int FixLen, char FillWithChar, bool AppendToTail)
		{
			byte[] data = GetStringBytes(str);
			byte[] rdata = new byte[FixLen];
			if (data.Length >= FixLen)
			{
				Array.Copy(data, 0, rdata, 0, FixLen);
			}
			else
			{
				if (AppendToTail)
				{
					data.CopyTo(rdata, 0);
					for (int i = data.Length; i < FixLen; i++)
					{
						rdata[i] = (byte)FillWithChar;
					}
				}
				else
				{
					Array.Copy(data, 0, rdata, FixLen - data.Length, data.Length);
					for (int i = 0; i < FixLen - data.Length; i++)
					{
						rdata[i] = (byte)FillWithChar;
					}
				}
			}
			return rdata;
		}

		/// <summary>
		/// Takes the UTF-16 little-endian bytes and drops every zero byte, so ASCII text gives one
		/// byte per character: "AB" becomes 41 42.
		/// </summary>
		private byte[] GetStringBytes(string s)
		{
			List<byte> ls = new List<byte>();
			byte[] data = Encoding.Unicode.GetBytes(s);
			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] != 0x00)
					ls.Add(data[i]);
			}

			return ls.ToArray();
		}

		/// <summary>
		/// Reverses BitConverter's byte order, which gives big-endian on a little-endian machine:
		/// 0x1234 becomes 12 34.
		/// </summary>
		private byte[] ToByteArray(short value)
		{
			byte[] t = BitConverter.GetBytes(value);
			byte[] rdata = new byte[2];
			for (int i = 0; i < 2; i++)
				rdata[1 - i] = t[i];

			return rdata;
		}
		/// <summary>
		/// The same for 32 bits: 0x01020304 becomes 01 02 03 04 on a little-endian machine.
		/// </summary>
		private byte[] ToByteArray(int value)
		{
			byte[] t = BitConverter.GetBytes(value);
			return new byte[] { t[3], t[2], t[1], t[0] };
		}
		private byte[] ToByteArray(byte value)
		{
			return new byte[] { value };
		}

		/// <summary>
		/// Callback for BeginReceive on the shared data buffer. The count from EndReceive is not
		/// used, so the log line and the echo carry all 1000 bytes, old bytes included. A buffer
		/// starting 7F 7F gets 7F 7F back; anything else is echoed after REPLY. It then starts the
		/// next receive with itself as the callback.
		/// </summary>
		protected void ReceiveEnd(IAsyncResult ar)
		{
			Socket socket = (Socket)ar.AsyncState;
			socket.EndReceive(ar);
			string receivestr = DateTime.Now.ToString() + "    " + BitConverter.ToString(this.data);
			dgHandler dg = delegate
			{
				list.Items.Add(receivestr);
			};
			list.Invoke(dg);

			//检验对时数据
			if (data[0] == 0x7F && data[1] == 0x7F)
			{
				socket.Send(new byte[] { 0x7F, 0x7F });
			}
			else
			{
				List<byte> tmp = new List<byte>();
				tmp.Add(0x52);
				tmp.Add(0x45);
				tmp.Add(0x50);
				tmp.Add(0x4C);
				tmp.Add(0x59);
				foreach (byte b in data)
					tmp.Add(b);
				socket.Send(tmp.ToArray());
			}
			socket.BeginReceive(this.data, 0, this.data.Length,
				SocketFlags.None, new AsyncCallback(ReceiveEnd), socket);
		}
	}
	#endregion

}
