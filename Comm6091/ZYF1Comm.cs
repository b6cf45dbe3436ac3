/*
 * Drives a serial-port device protocol from a Windows Forms control. The command methods frame
 * their bytes, send them, record what was sent and arm timer1 as the reply timer. CombineBytes
 * places a frame between two 0x7F flags, CheckSum and WriteCheckSumToCMD fill its last two inner
 * bytes, and FilterSpecialByte escapes it. Replies arrive in serialPort1_DataReceived, are
 * unescaped by Decode and raise OnDataReceived, then usually a typed event chosen by CmdType, the
 * tag of the last command. timer1_Tick and garbled replies resend m_LastCommand until RetryTimes
 * runs out, then OnTimeOut fires; OpenMeter must open the port before any command is written.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO.Ports;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Collections;

namespace Comm6091
{
	[ToolboxBitmap(typeof(ZYF1Comm))]
	public partial class ZYF1Comm : System.Windows.Forms.UserControl
	{

		#region Private Data
		/// <summary>
		/// These m_ fields mirror serialPort1's settings. Each property setter writes the port
		/// first and then the field. The initial values match SerialPort's defaults plus the
		/// designer's 115200 baud, so the getters agree with the port until a setter or OpenMeter
		/// changes it.
		/// </summary>
		private string m_ComPort = "COM1";
		private Int32 m_BaudRate = 115200;

		private bool m_DiscardNull;
		private bool m_DtrEnable;
		private Int32 m_DataBits = 8;

		private Handshake m_HandShake;
		private Int32 m_ReadBufferSize = 4096;
		private Int32 m_ReadTimeOut = -1;
		private Int32 m_ReceiveBytesThreshold = 1;
		private Parity m_Parity;
		private bool m_RtsEnable;
		private StopBits m_StopBits = StopBits.One;
		private Int32 m_WriteBufferSize = 2048;
		private Int32 m_WriteTimeOut = -1;

		/// <summary>
		/// m_TimeOut is the reply wait in ms, used by BeginTimeOut() and by every resend.
		/// m_RetryTimes is how many resends, on a time-out or a garbled reply, come before OnTimeOut.
		/// </summary>
		private int m_TimeOut = 1000;
		private int m_RetryTimes = 3;

		/// <summary>
		/// 936 is the starting code page, and the CodePage setter checks any change. Only
		/// ToByteArray(string) and bSubString use it. The fixed-length ToByteArray overload encodes
		/// with Encoding.Default, so the two encodings can differ.
		/// </summary>
		private int m_CodePage = 936;

		private bool m_PortRemoved = false;
		/// <summary>
		/// Set true only after serialPort1.Open returns in OpenMeter, and cleared by CloseMeter or
		/// a failed open. PortOpened reports this flag, not serialPort1.IsOpen.
		/// </summary>
		private bool m_Opened = false;

		/// <summary>
		/// m_LastCmdType and m_LastCommand hold the tag and the already escaped frame of the latest
		/// command, stored after each write. ReSendLastCommand writes that frame unchanged and
		/// restores CmdType from the tag.
		/// </summary>
		private F1CMD m_LastCmdType = F1CMD.cmdNone;
		private byte[] m_LastCommand;
		private byte[] m_ReceiveData;
		/// <summary>
		/// Counts resends for the current command. It rises in timer1_Tick and on a reply that
		/// lacks a leading 0x7F. It returns to 0 only on a framed reply or right after OnTimeOut.
		/// </summary>
		private int m_CurrentRetry = 0;

		#endregion

		public ZYF1Comm()
		{
			// InitializeComponent has to run first: it creates serialPort1 and timer1 to timer4,
			// which everything else here uses.
			InitializeComponent();
			// tReceiveTimer already exists from its field initializer. Here it is left disabled
			// with a 1 ms interval, and OpenMeter and CloseMeter stop it again.
			tReceiveTimer.Enabled = false;
			tReceiveTimer.Interval = 1;
			tReceiveTimer.Tick += new EventHandler(tReceiveTimer_Tick);
		}

		string oemkey = "";
		/// <summary>
		/// recBuf gathers raw, still escaped bytes across timer4 ticks, and recIndex is its next
		/// free slot. ZeroBuff empties both once a package is found. The buffer holds 1024 bytes.
		/// </summary>
		int recIndex = 0;
		byte[] recBuf = new byte[1024];
		System.Threading.Timer tGet = new System.Threading.Timer(
			                          new TimerCallback(SerialPortGetDataCallback), null, 1, -1);
		System.Windows.Forms.Timer tReceiveTimer = new System.Windows.Forms.Timer();
		private void tReceiveTimer_Elapsed(object obj, EventArgs e)
		{
		}

		private void tReceiveTimer_Tick(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Returns 2 when recBuf holds at least two 0x7F bytes anywhere in its 1024 slots, and 0
		/// otherwise; it doesn't check what lies between them. For 7F 01 00 7F it returns 2; for a
		/// lone 7F it returns 0.
		/// </summary>
		private int IsPackage()
		{
			int flagCount = 0;
			for (int i = 0; i < 1024; i++)
			{
				if (flagCount == 0 && recBuf[i] == 0x7f)
				{
					flagCount ++;
				}
				else if (flagCount == 1 && recBuf[i] == 0x7f)
				{
					flagCount ++;
					break;
				}
			}

			if (flagCount == 2)
				return flagCount;
			else
				return 0;
		}

		#region Event area

		/// <summary>
		/// Each virOn... method raises its event only when the args are non-null and a handler is
		/// attached. Once the control has a handle, reply events, OnTimeOut and OnRetrying all run
		/// on the thread that made it (serialPort1_DataReceived is handed there).
		/// </summary>
		public delegate void TerminalDataReceiveEventArgsEventHandler(object sender, TerminalDataReceiveEventArgs e);
		public event ZYF1Comm.TerminalDataReceiveEventArgsEventHandler OnTerminalDataReceived;
		protected virtual void virOnTerminalDataReceived(TerminalDataReceiveEventArgs e)
		{
			if (e != null)
			{
				if (OnTerminalDataReceived != null)
				{
					OnTerminalDataReceived(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the GPRS information
        /// </summary>
		public delegate void SetGPRSEventHandler(object sender, SetGPRSEventArgs e);
		[Description("Fired on set the GPRS information")]
		public event ZYF1Comm.SetGPRSEventHandler OnSetGPRS;
		protected virtual void virOnSetGPRS(SetGPRSEventArgs e)
		{
			if (e != null)
			{
				if (OnSetGPRS != null)
				{
					OnSetGPRS(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set write the plant info
        /// </summary>

		public delegate void WriteMachineInfoEventHandler(object sender, WriteMachineInfoEventArgs e);

		[Description("Fired on set write the plant info")]
		public event ZYF1Comm.WriteMachineInfoEventHandler OnWriteMachineInfo;
		protected virtual void virOnWriteMachineInfo(WriteMachineInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnWriteMachineInfo != null)
				{
					OnWriteMachineInfo(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set write the plant info
        /// </summary>

		public delegate void WritePlantInfEventHandler(object sender, WritePlantInfoEventArgs e);

		[Description("Fired on set write the plant info")]
		public event ZYF1Comm.WritePlantInfEventHandler OnWritePlantInfo;
		protected virtual void virOnPlantInfoWrited(WritePlantInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnWritePlantInfo != null)
				{
					OnWritePlantInfo(this, e);
				}
			}
		}



		/// <summary>
        /// Fired on set the font lib
        /// </summary>

		public delegate void WriteFontEventHandler(object sender, WriteFontEventArgs e);

		[Description("Fired on set the font lib")]
		public event ZYF1Comm.WriteFontEventHandler OnSetFontLib;
		protected virtual void virOnFontLibWrited(WriteFontEventArgs e)
		{
			if (e != null)
			{
				if (OnSetFontLib != null)
				{
					OnSetFontLib(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the device id
        /// </summary>

		public delegate void SetDeviceIDHandler(object sender, SetDeviceIDEventArgs e);

		[Description("Fired on set the device id")]
		public event ZYF1Comm.SetDeviceIDHandler OnSetDeviceID;
		protected virtual void virOnSetDeviceID(SetDeviceIDEventArgs e)
		{
			if (e != null)
			{
				if (OnSetDeviceID != null)
				{
					OnSetDeviceID(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on Set the Terminal ID
        /// </summary>

		public delegate void SetTerminalIDHandler(object sender, SetTerminalIDEventArgs e);

		[Description("Fired on Set the Terminal ID")]
		public event ZYF1Comm.SetTerminalIDHandler OnSetTerminalID;
		protected virtual void virOnSetTerminalID(SetTerminalIDEventArgs e)
		{
			if (e != null)
			{
				if (OnSetTerminalID != null)
				{
					OnSetTerminalID(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the device id
        /// </summary>

		public delegate void GetDeviceIDHandler(object sender, GetDeviceIDEventargs e);

		[Description("Fired on get the device id")]
		public event ZYF1Comm.GetDeviceIDHandler OnGetDeviceID;
		protected virtual void virOnGetDeviceID(GetDeviceIDEventargs e)
		{
			if (e != null)
			{
				if (OnGetDeviceID != null)
				{
					OnGetDeviceID(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the terminal id
        /// </summary>

		public delegate void GetTerminalIDHandler(object sender, GetTerminalIDEventArgs e);

		[Description("Fired on get the terminal id")]
		public event ZYF1Comm.GetTerminalIDHandler OnGetTerminalID;
		protected virtual void virOnGetTerminalID(GetTerminalIDEventArgs e)
		{
			if (e != null)
			{
				if (OnGetTerminalID != null)
				{
					OnGetTerminalID(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the record count
        /// </summary>

		public delegate void GetRecordCountHandler(object sender, GetRecordCountEventArgs e);

		[Description("Fired on get the record count")]
		public event ZYF1Comm.GetRecordCountHandler OnGetRecordCount;
		protected virtual void virOnGetRecordCount(GetRecordCountEventArgs e)
		{
			if (e != null)
			{
				if (OnGetRecordCount != null)
				{
					OnGetRecordCount(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the terminal record count
        /// </summary>

		public delegate void GetTerminalRecordCountHandler(object sender, GetTerminalRecordCountEventArgs e);

		[Description("Fired on get the terminal record count")]
		public event ZYF1Comm.GetTerminalRecordCountHandler OnGetTerminalRecordCount;
		protected virtual void virOnGetTerminalRecordCount(GetTerminalRecordCountEventArgs e)
		{
			if (e != null)
			{
				if (OnGetTerminalRecordCount != null)
				{
					OnGetTerminalRecordCount(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the timer of the device
        /// </summary>

		public delegate void SetDeviceTimerHandler(object sender, SetDeviceTimerEventArgs e);

		[Description("Fired on set the timer of the device")]
		public event ZYF1Comm.SetDeviceTimerHandler OnSetDeviceTimer;
		protected virtual void virOnSetTimer(SetDeviceTimerEventArgs e)
		{
			if (e != null)
			{
				if (OnSetDeviceTimer != null)
				{
					OnSetDeviceTimer(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the timer of the Terminal
        /// </summary>

		public delegate void SetTerminalTimerHandler(object sender, SetTerminalTimerEventArgs e);

		[Description("Fired on set the timer of the Terminal")]
		public event ZYF1Comm.SetTerminalTimerHandler OnSetTerminalTimer;
		protected virtual void virOnSetTerminalTimer(SetTerminalTimerEventArgs e)
		{
			if (e != null)
			{
				if (OnSetTerminalTimer != null)
				{
					OnSetTerminalTimer(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get ther device version and the device type
        /// </summary>

		public delegate void GetVersionHandler(object sender, GetVersionEventArgs e);

		[Description("Fired on get ther device version and the device type")]
		public event ZYF1Comm.GetVersionHandler OnGetVersion;
		protected virtual void virOnGetVersion(GetVersionEventArgs e)
		{
			if (e != null)
			{
				if (OnGetVersion != null)
				{
					OnGetVersion(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get ther terminal version and the device type
        /// </summary>

		public delegate void GetTerminalVersionHandler(object sender, GetTerminalVersionEventArgs e);

		[Description("Fired on get ther terminal version and the device type")]
		public event ZYF1Comm.GetTerminalVersionHandler OnGetTerminalVersion;
		protected virtual void virOnGetTerminalVersion(GetTerminalVersionEventArgs e)
		{
			if (e != null)
			{
				if (OnGetTerminalVersion != null)
				{
					OnGetTerminalVersion(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on write the spot informations to the device
        /// </summary>
		public delegate void SetSpotInfoEventHandler(object sender, SetSpotInfoEventArgs e);

		[Description("Fired on write the spot informations to the device")]
		public event ZYF1Comm.SetSpotInfoEventHandler OnSetSpotInfo;
		protected virtual void virOnSetSpotInfo(SetSpotInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnSetSpotInfo != null)
				{
					OnSetSpotInfo(this, e);
				}
			}
		}

        /// <summary>
        /// Fired on set the current route title of the device
        /// </summary>
		public delegate void SetTitleEventHandler(object sender, SetTitleEventArgs e);

		[Description("Fired on set the current route title of the device")]
		public event ZYF1Comm.SetTitleEventHandler OnSetTitle;
		protected virtual void virOnSetTitle(SetTitleEventArgs e)
		{
			if (e != null)
			{
				if (OnSetTitle != null)
				{
					OnSetTitle(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the check item table into the device
        /// </summary>
		public delegate void SetCheckItemTableHandler(object sender, SetCheckItemTableEventArgs e);

		[Description("Fired on set the check item table into the device")]
		public event ZYF1Comm.SetCheckItemTableHandler OnSetCheckItemTable;
		protected virtual void virOnSetCheckItemTable(SetCheckItemTableEventArgs e)
		{
			if (e != null)
			{
				if (OnSetCheckItemTable != null)
				{
					OnSetCheckItemTable(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the options item table into the device
        /// </summary>
		public delegate void SetOptionTableEvengHandler(object sender, SetOptionTableEventArgs e);

		[Description("Fired on set the options item table into the device")]
		public event ZYF1Comm.SetOptionTableEvengHandler OnSetOptionTable;
		protected virtual void virOnSetOptionTable(SetOptionTableEventArgs e)
		{
			if (e != null)
			{
				if (OnSetOptionTable != null)
				{
					OnSetOptionTable(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the Unit table item into device
        /// </summary>
		public delegate void SetUnitTableEvengHandler(object sender, SetUnitTableEventArgs e);

		[Description("Fired on set the Unit table item into device")]
		public event ZYF1Comm.SetUnitTableEvengHandler OnSetUnitTable;
		protected virtual void virOnSetUnitTable(SetUnitTableEventArgs e)
		{
			if (e != null)
			{
				if (OnSetUnitTable != null)
				{
					OnSetUnitTable(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on set the patrol man informations into the device
        /// </summary>
		public delegate void SetUserInfoEvengHandler(object sender, SetUserInfoEventArgs e);

		[Description("Fired on set the patrol man informations into the device")]
		public event ZYF1Comm.SetUserInfoEvengHandler OnSetUserInfo;
		protected virtual void virOnSetUserInfo(SetUserInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnSetUserInfo != null)
				{
					OnSetUserInfo(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on clear all the data records in the device
        /// </summary>

		public delegate void ClearDataEventHandler(object sender, ClearDataEventArgs e);

		[Description("Fired on clear all the data records in the device")]
		public event ZYF1Comm.ClearDataEventHandler OnClearData;
		protected virtual void virOnClearData(ClearDataEventArgs e)
		{
			if (e != null)
			{
				if (OnClearData != null)
				{
					OnClearData(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on clear all data in the terminal
        /// </summary>

		public delegate void ClearTerminalDataEventHandler(object sender, ClearTerminalDataEventArgs e);

		[Description("Fired on clear all data in the terminal")]
		public event ZYF1Comm.ClearTerminalDataEventHandler OnClearTerminalData;
		protected virtual void virOnClearTerminalData(ClearTerminalDataEventArgs e)
		{
			if (e != null)
			{
				if (OnClearTerminalData != null)
				{
					OnClearTerminalData(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the patrol man information from the device
        /// </summary>

		public delegate void GetUserInfoEventHandler(object sender, GetUserInfoEventArgs e);

		[Description("Fired on get the patrol man information from the device")]
		public event ZYF1Comm.GetUserInfoEventHandler OnGetUserInfo;
		protected virtual void virOnGetUserInfo(GetUserInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnGetUserInfo != null)
				{
					OnGetUserInfo(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get a data record from the device
        /// </summary>

		public delegate void GetRecordEventHandler(object sender, GetRecordEventArgs e);

		[Description("Fired on get a data record from the device")]
		public event ZYF1Comm.GetRecordEventHandler OnGetRecord;
		protected virtual void virOnGetRecord(GetRecordEventArgs e)
		{
			if (e != null)
			{
				if (OnGetRecord != null)
				{
					OnGetRecord(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the data from the terminal
        /// </summary>

		public delegate void GetTerminalDataEventHandler(object sender, GetTerminalDataEventArgs e);

		[Description("Fired on get the data from the terminal")]
		public event ZYF1Comm.GetTerminalDataEventHandler OnGetTerminalData;
		protected virtual void virOnGetTerminalData(GetTerminalDataEventArgs e)
		{
			if (e != null)
			{
				if (OnGetTerminalData != null)
				{
					OnGetTerminalData(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get a data record from the device
        /// </summary>
		public delegate void GetRecordExEventHandler(object sender, GetRecordExEventArgs e);

		[Description("Fired on get a data record from the device")]
		public event ZYF1Comm.GetRecordExEventHandler OnGetRecordEx;
		protected virtual void virOnGetRecordEx(GetRecordExEventArgs e)
		{
			if (e != null)
			{
				if (OnGetRecordEx != null)
				{
					OnGetRecordEx(this, e);
				}
			}
		}
		/// <summary>
        /// Fired on upgrade the resource lib to the device
        /// </summary>
		public delegate void WriteResourceEventHandler(object sender, WriteResourceEventArgs e);

		[Description("Fired on upgrade the resource lib to the device")]
		public event ZYF1Comm.WriteResourceEventHandler OnWriteResourceLib;
		protected virtual void virOnWriteResourceLib(WriteResourceEventArgs e)
		{
			if (e != null)
			{
				if (OnWriteResourceLib != null)
				{
					OnWriteResourceLib(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on read a spot information from the device
        /// </summary>
		public delegate void GetSpotInfoEventHandler(object sender, GetSpotInfoEventArgs e);

		[Description("Fired on read a spot information from the device")]
		public event ZYF1Comm.GetSpotInfoEventHandler OnGetSpotInfo;
		protected virtual void virOnGetSpotInfo(GetSpotInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnGetSpotInfo != null)
				{
					OnGetSpotInfo(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on communicate time out
        /// </summary>

		public delegate void TimeOutEventHandler(object sender);

		[Description("Fired on communicate time out")]
		public event ZYF1Comm.TimeOutEventHandler OnTimeOut;
		protected virtual void virOnTimeOut()
		{
			if (OnTimeOut != null)
			{
				OnTimeOut(this);
			}
		}

		/// <summary>
        /// Fired on open the comm port
        /// </summary>

		public delegate void OpenMeterEventHandler(object sender, OpenMeterEventArgs e);
		[Description("Fired on open the comm port")]
		public event ZYF1Comm.OpenMeterEventHandler OnOpenMeter;
		protected virtual void virOnOpenMeter(OpenMeterEventArgs e)
		{
			if (e != null)
			{
				if (OnOpenMeter != null)
				{
					OnOpenMeter(this, e);
				}
			}
		}


		/// <summary>
        /// Fired on set the current patrol man
        /// </summary>

		public delegate void SetCurrentUserEventHandler(object sender, SetCurrentUserEventArgs e);

		[Description("Fired on set the current patrol man")]
		public event ZYF1Comm.SetCurrentUserEventHandler OnSetCurrentUser;
		protected virtual void virOnSetCurrentUser(SetCurrentUserEventArgs e)
		{
			if (e != null)
			{
				if (OnSetCurrentUser != null)
				{
					OnSetCurrentUser(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on clear all the fingerprint data
        /// </summary>

		public delegate void ClearFingerPrintEventHandler(object sender, ClearFingerPrintEventArgs e);

		[Description("Fired on clear all the fingerprint data")]
		public event ZYF1Comm.ClearFingerPrintEventHandler OnClearFingerPrint;
		protected virtual void virOnClearFingerPrint(ClearFingerPrintEventArgs e)
		{
			if (e != null)
			{
				if (OnClearFingerPrint != null)
				{
					OnClearFingerPrint(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on get the fingermark lib state
        /// </summary>

		public delegate void GetFingermarkLibStateEventHandler(object sender, GetFingermarkLibStateEventArgs e);

		[Description("Fired on get the fingermark lib state")]
		public event ZYF1Comm.GetFingermarkLibStateEventHandler OnGetFingermarkLibState;
		protected virtual void virOnGetFingermarkLibState(GetFingermarkLibStateEventArgs e)
		{
			if (e != null)
			{
				if (OnGetFingermarkLibState != null)
				{
					OnGetFingermarkLibState(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on read the fingermark data from the given position
        /// </summary>

		public delegate void ReadFingermarkInfoEventHandler(object sender, ReadFingermarkInfoEventArgs e);

		[Description("Fired on read the fingermark data from the given position")]
		public event ZYF1Comm.ReadFingermarkInfoEventHandler OnReadFingermarkInfo;

		protected virtual void virOnReadFingermarkInfo(ReadFingermarkInfoEventArgs e)
		{
			Console.Write("E=" + e.Result + "\n");

			if (e != null)
			{
				if (OnReadFingermarkInfo != null)
				{
					OnReadFingermarkInfo(this, e);
				}
			}
		}

		/// <summary>
        /// Fired on write the fingermark data to the given position
        /// </summary>

		public delegate void WriteFingermarkInfoEventHandler(object sender, WriteFingermarkInfoEventArgs e);

		[Description("Fired on write the fingermark data to the given position")]
		public event ZYF1Comm.WriteFingermarkInfoEventHandler OnWriteFingermarkInfo;
		protected virtual void virOnWriteFingermarkInfo(WriteFingermarkInfoEventArgs e)
		{
			if (e != null)
			{
				if (OnWriteFingermarkInfo != null)
				{
					OnWriteFingermarkInfo(this, e);
				}
			}
		}

		public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
		/// <summary>
		/// Fires for every reply that starts with 0x7F, after Decode and before the typed event. It
		/// also fires for replies whose CmdType has no case in the dispatch switch.
		/// </summary>
		public event ZYF1Comm.DataReceivedEventHandler OnDataReceived;
		protected virtual void virOnDataReceived(DataReceivedEventArgs e)
		{
			if (e != null)
			{
				if (OnDataReceived != null)
				{
					OnDataReceived(this, e);// <--- when the event is invoked, all objects that subscribed to this event would receive and invoke their handlers
				}
			}
		}

		public delegate void RetryingEventHandler(object sender, int CurrentRetryTimes);
		/// <summary>
		/// The count passed is m_CurrentRetry after its increment, so handlers see 1, 2 and so on
		/// up to RetryTimes.
		/// </summary>
		public event ZYF1Comm.RetryingEventHandler OnRetrying;
		protected virtual void virOnRetrying(int mRetryTimes)
		{
			if (OnRetrying != null)
			{
				OnRetrying(this, mRetryTimes); // <--- when the event is invoked, all objects that subscribed to this event would receive and invoke their handlers
			}
		}
		#endregion

		#region Function and Subroutine area

		/// <summary>
		/// Write-only. Both SetDeviceID overloads and SetTerminalID compare it with a fixed key
		/// string. When it differs they return without sending, without an event and without arming
		/// timer1.
		/// </summary>
		public string OEM_Key
		{
			set
			{
				this.oemkey = value;
			}
		}
		/// <summary>
		/// Clears all 1024 bytes and resets recIndex, so the next timer4 tick writes from slot 0
		/// and IsPackage finds no leftover flags.
		/// </summary>
		private void ZeroBuff()
		{
			for (int i = 0; i < 1024; i++)
			{
				recBuf[i] = 0;
			}
			recIndex = 0;
		}

		/// <summary>
		/// Copies recBuf from its first 0x7F through the next 0x7F into data and returns the index
		/// of the last byte copied. For 00 7F 01 02 7F it writes 7F 01 02 7F and returns 3; with no
		/// 0x7F at all it returns -1. data must have room for the whole span.
		/// </summary>
		private int CopyRecBuff(byte[] data)
		{
			int j = 0;
			for (int i = 0; i < 1024; i++)
			{
				if (j == 0 && recBuf[i] == 0x7f)
				{
					data[j] = recBuf[i];
					j ++;
				}
				else if (j != 0)
				{
					if (recBuf[i] == 0x7f)
					{
						data[j ++] = recBuf[i];
						break;
					}
					else
					{
						data[j ++] = recBuf[i];
					}
				}
			}

			return j - 1;
		}

		private static void SerialPortGetDataCallback(object state)
		{

		}

		private void ZeroBuffA()
		{
			for (int i = 0; i < 4096; i++)
			{
				ReceivedData[i] = 0;
			}
		}

		/// <summary>
		/// SerialPort raises DataReceived on a secondary thread. Once the control has a handle, the
		/// work is handed to the thread that made it, where timer1 ticks and the retry state lives,
		/// so every event raised from here fires on that thread. timer4_Tick also calls this
		/// directly, with null arguments, from the UI thread.
		/// </summary>
		private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// On the port's thread the call is queued to the control's thread with the same
			// arguments, and this invocation ends. The queued call then finds InvokeRequired false
			// and does the work.
			if (InvokeRequired)
			{
				BeginInvoke(new SerialDataReceivedEventHandler(serialPort1_DataReceived), sender, e);
				return;
			}
			// A fresh 1024-byte buffer is used for each call. Bytes past what Read fills stay 0,
			// and that zero tail goes through Decode and into the events' buffers too.
			byte[] dat = new byte[1024];
			try
			{
				// An earlier call may already have read the reply; the reply timer then runs on.
				if (serialPort1.BytesToRead == 0)
					return;

				// Stops the reply timer while this reply is read. After a framed reply nothing
				// restarts it until the next command calls BeginTimeOut.
				timer1.Enabled = false;
				// Waits for the rest of the reply to arrive before the first Read: 15 ms normally,
				// 240 ms for GetData's record replies.
				if (CmdType != F1CMD.cmdGetRecord)
					System.Threading.Thread.Sleep(15);
				else
					System.Threading.Thread.Sleep(240);

				// A framed reply is read on, up to 1024 bytes, while its closing 0x7F is still
				// arriving; what is left after that is thrown away with the rest of the input buffer.
				int l = serialPort1.Read(dat, 0, 1024);
				// With a first Read of 7F 00 05 (l = 3) and no second flag yet, it sleeps 15 ms
				// and appends what has arrived. It stops once a 0x7F appears after byte 0, the
				// buffer is full, or nothing more is waiting.
				while (l < 1024 && dat[0] == 0x7f && Array.IndexOf(dat, (byte)0x7f, 1, l - 1) < 0)
				{
					System.Threading.Thread.Sleep(15);
					if (serialPort1.BytesToRead == 0)
						break;
					l += serialPort1.Read(dat, l, 1024 - l);
				}
				serialPort1.DiscardInBuffer();

				timer1.Enabled = false;

				// A reply that doesn't start with the 0x7F flag counts as a failed exchange. The
				// last command is sent again, as one more retry, while m_CurrentRetry is below
				// RetryTimes; otherwise OnTimeOut is raised and the count starts over.
				if (dat[0] != 0x7f)
				{
					if (m_CurrentRetry < RetryTimes)
					{
						m_CurrentRetry++;
						ReSendLastCommand();
						// Re-arms timer1 even when ReSendLastCommand returned early because no
						// frame was stored, so timer1_Tick still counts toward OnTimeOut.
						timer1.Enabled = true;
					}
					else
					{
						virOnTimeOut();
						m_CurrentRetry = 0;
					}
					return;
				}

				// A framed reply ends the retry cycle, so the next command starts counting from 0.
				m_CurrentRetry = 0;
				// After Decode the indices below refer to the unescaped frame. Byte 3 is the
				// result byte that almost every case reads, and counts and version bytes start at
				// index 6.
				dat = Decode(dat);

				// Handlers of OnDataReceived get the whole decoded buffer, zero tail included,
				// before the typed event.
				virOnDataReceived(new DataReceivedEventArgs(dat));

				// The case comes from CmdType, the tag stored by the last command method or
				// resend, not from any byte of the reply. A late reply that arrives after another
				// command was sent is read as that newer command's reply.
				switch (CmdType)
				{
					case F1CMD.cmdSetFont:
					{
						virOnFontLibWrited(new WriteFontEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetResource:
					{
						virOnWriteResourceLib(new WriteResourceEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdGetDeviceID:
					{
						// The device ID is read big-endian from bytes 1 and 2: 00 05 gives 5.
						virOnGetDeviceID(new GetDeviceIDEventargs(dat[3], (dat[1] << 8) + dat[2]));
						break;
					}

					case F1CMD.cmdGetTerminalID:
					{
						// Parsed the same way as cmdGetDeviceID, because GetTerminalID sends the
						// same frame and only the tag differs.
						virOnGetTerminalID(new GetTerminalIDEventArgs(dat[3], (dat[1] << 8) + dat[2]));
						break;
					}

					case F1CMD.cmdSetDeviceID:
					{
						virOnSetDeviceID(new SetDeviceIDEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdSetTerminalID:
					{
						virOnSetTerminalID(new SetTerminalIDEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdGetVersion:
					{
						// GetVersionEventArgs receives the result byte and bytes 6, 7 and 8 of the
						// decoded reply.
						virOnGetVersion(new GetVersionEventArgs(dat[3], dat[6], dat[7], dat[8]));
						break;
					}

					case F1CMD.cmdGetTerminalVersion:
					{
						virOnGetTerminalVersion(new GetTerminalVersionEventArgs(dat[3], dat[6], dat[7], dat[8]));
						break;
					}

					case F1CMD.cmdSetTitle:
					{
						virOnSetTitle(new SetTitleEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdGetRecordCount:
					{
						GetRecordCountEventArgs args = new GetRecordCountEventArgs(dat[3]);
						// A big-endian 16-bit count: bytes 01 2C give 300.
						args.RecordCount = (dat[6] << 8 | dat[7]);
						virOnGetRecordCount(args);
						break;
					}
					case F1CMD.cmdGetTerminalRecordCount:
					{
						GetTerminalRecordCountEventArgs args = new GetTerminalRecordCountEventArgs(dat[3]);
						// A big-endian 32-bit count from bytes 6 to 9: 00 01 00 00 gives 65536.
						args.RecordCount = (dat[6] << 24 | dat[7] << 16 | dat[8] << 8 | dat[9]);
						virOnGetTerminalRecordCount(args);
						break;
					}
					case F1CMD.cmdGetRecord:
					{
						// GetRecordEventArgs receives the result byte and the whole decoded
						// buffer.
						virOnGetRecord(new GetRecordEventArgs(dat[3], dat));
						break;
					}
					case F1CMD.cmdGetTerminalData:
					{
						virOnGetTerminalData(new GetTerminalDataEventArgs(dat));
						break;
					}
					case F1CMD.cmdClearDeviceData:
					{
						virOnClearData(new ClearDataEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdClearTerminalData:
					{
						virOnClearTerminalData(new ClearTerminalDataEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdSetUser:
					{
						virOnSetUserInfo(new SetUserInfoEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdGetUserInfo:
					{
						virOnGetUserInfo(new GetUserInfoEventArgs(dat[3], dat));
						break;
					}

					case F1CMD.cmdSetSportInfo:
					{
						virOnSetSpotInfo(new SetSpotInfoEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdGetSpotInfo:
					{
						GetSpotInfoEventArgs args = new GetSpotInfoEventArgs(dat[3]);
						// BytesToSpotInfo runs only when the result byte is 0. The event is raised
						// either way.
						if (args.Result == 0)
							BytesToSpotInfo(args.SpotInfo, dat);
						virOnGetSpotInfo(args);
						break;
					}
					case F1CMD.cmdSetDeviceTimer:
					{
						virOnSetTimer(new SetDeviceTimerEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetTerminalTimer:
					{
						virOnSetTerminalTimer(new SetTerminalTimerEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetCheckItemsTable:
					{
						virOnSetCheckItemTable(new SetCheckItemTableEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetLogicOption:
					{
						virOnSetOptionTable(new SetOptionTableEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetUnitTable:
					{
						virOnSetUnitTable(new SetUnitTableEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdSetCurrentUser:
					{
						virOnSetCurrentUser(new SetCurrentUserEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdClearFingerPrint:
					{
						virOnClearFingerPrint(new ClearFingerPrintEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdGetFingermarkState:
					{
						GetFingermarkLibStateEventArgs args = new GetFingermarkLibStateEventArgs(dat[3]);
						// SetFingerData gets the whole decoded buffer, after the constructor has
						// taken the result byte.
						args.SetFingerData(dat);
						virOnGetFingermarkLibState(args);
						break;
					}
					case F1CMD.cmdReadFingermarkInfo:
					{
						// The sum over the decoded buffer and the reply's bytes 262 and 263 are
						// written to the console side by side. The event gets the whole buffer
						// either way.
						int Sum = CheckSum(dat);
						Console.Write("Sum=" + Sum + "    sum=" + ((dat[262] << 8) + dat[263]) + "\n");
						virOnReadFingermarkInfo(new ReadFingermarkInfoEventArgs(dat));
						break;
					}
					case F1CMD.cmdWriteFingermarkInfo:
					{
						WriteFingermarkInfoEventArgs args = new WriteFingermarkInfoEventArgs();
						// The result byte is stored straight into the args' m_Result field rather
						// than passed to a constructor.
						args.m_Result = dat[3];
						virOnWriteFingermarkInfo(args);
						break;
					}

					case F1CMD.cmdGetRecordEx:
					{
						virOnGetRecordEx(new GetRecordExEventArgs(dat[3], dat));
						break;
					}

					case F1CMD.cmdWritePlantInfo:
					{
						virOnPlantInfoWrited(new WritePlantInfoEventArgs(dat[3]));
						break;
					}
					case F1CMD.cmdWriteMachineInfo:
					{
						virOnWriteMachineInfo(new WriteMachineInfoEventArgs(dat[3]));
						break;
					}

					case F1CMD.cmdSetGPRS:
					{
						virOnSetGPRS(new SetGPRSEventArgs(dat[3]));
						break;
					}



				}
			}
			catch (Exception)
			{
				// A reply that can't be read or parsed on an open port counts as no reply: the wait
				// starts again, so timer1 resends the command or raises OnTimeOut.
				if (serialPort1.IsOpen)
					BeginTimeOut();
			}
		}
		/// <summary>
		/// The fixed frame gets checksum 0x21E and goes out as 7F FF FF 20 00 00 02 1E 7F, which
		/// needs no escaping. Both port buffers are emptied first so stale bytes can't pass for the
		/// reply. The first wait is 500 ms, but resends wait TimeOut.
		/// </summary>
		public void GetDeviceID()
		{
			byte[] data = {0x7f, 0xff, 0xff, 0x20, 0, 0, 0, 0, 0x7f};
			int chksum = CheckSum(data);
			CmdType = F1CMD.cmdGetDeviceID;
			WriteCheckSumToCMD(chksum, data);
			data = FilterSpecialByte(data);
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			serialPort1.Write(data, 0, data.Length);
			BeginTimeOut(500);
			m_LastCmdType = CmdType;
			m_LastCommand = data;
		}

		/// <summary>
		/// Sends exactly the bytes GetDeviceID sends; only the CmdType tag differs, and it routes
		/// the reply to OnGetTerminalID. Unlike GetDeviceID, it keeps the port buffers and waits
		/// TimeOut ms.
		/// </summary>
		public void GetTerminalID()
		{
			byte[] data = {0x7f, 0xff, 0xff, 0x20, 0, 0, 0, 0, 0x7f};
			int chksum = CheckSum(data);
			CmdType = F1CMD.cmdGetTerminalID;
			WriteCheckSumToCMD(chksum, data);
			data = FilterSpecialByte(data);
			serialPort1.Write(data, 0, data.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data;
		}

		/// <summary>
		/// The frame is 7F, the old ID (2 bytes, big-endian), command 0x21, length 00 02, the new
		/// ID, the checksum and 7F. DataLen's trailing + 2 accounts for NewDeviceID, and Reserved
		/// becomes the checksum slot. SetDeviceID(1, 2) gives 7F 00 01 21 00 02 00 02 00 26 7F,
		/// since 01 + 21 + 02 + 02 = 0x26.
		/// </summary>
		public void SetDeviceID(int DeviceID, int newID)
		{
			// The Int16 casts keep only the low 16 bits, so 0x12345 is sent as 23 45.
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x21);
			byte[] Len = ToByteArray((Int16)0x02);
			byte[] NewDeviceID = ToByteArray((Int16)newID);
			byte[] Reserved = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + Reserved.Length + 2;

			// The frame is built and sent only when OEM_Key matches. Otherwise the method returns
			// before touching CmdType, the port or timer1, so the previous command's state stays
			// in place.
			if (this.oemkey.Equals("OEM_KEY_PLACEHOLDER") == false)
			{
				return;
			}

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            NewDeviceID,
			                            Reserved);


			int chksum = CheckSum(data2);

			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetDeviceID;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same as the two-argument overload, with a 2-byte Type after the new ID and length 00 04.
		/// For (1, 2, 3) the summed bytes are 00 01 21 00 04 00 02 00 03, giving checksum 0x2B.
		/// </summary>
		public void SetDeviceID(int DeviceID, int newID, int Type)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x21);
			byte[] Len = ToByteArray((Int16)0x04);
			byte[] NewDeviceID = ToByteArray((Int16)newID);
			byte[] SetType = ToByteArray((Int16)Type);
			byte[] Reserved = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + SetType.Length + Reserved.Length + 2;

			if (this.oemkey.Equals("OEM_KEY_PLACEHOLDER") == false)
			{
				return;
			}

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            NewDeviceID,
			                            SetType,
			                            Reserved);


			int chksum = CheckSum(data2);

			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetDeviceID;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}


		/// <summary>
		/// Sends the same bytes as the two-argument SetDeviceID and has the same key check. The tag
		/// cmdSetTerminalID routes the reply to OnSetTerminalID.
		/// </summary>
		public void SetTerminalID(int DeviceID, int newID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x21);
			byte[] Len = ToByteArray((Int16)0x02);
			byte[] NewDeviceID = ToByteArray((Int16)newID);
			byte[] Reserved = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + Reserved.Length + 2;

			if (this.oemkey.Equals("OEM_KEY_PLACEHOLDER") == false)
			{
				return;
			}

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            NewDeviceID,
			                            Reserved);


			int chksum = CheckSum(data2);

			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetTerminalID;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}


		/// <summary>
		/// The year goes out digit by digit, each as a byte from 0 to 9 parsed from the decimal
		/// year text. The length field is fixed at 8. The command byte is 0x22.
		/// </summary>
		public void SetDeviceTimer(int DeviceID, DateTime datetime)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x22);
			byte[] Len = ToByteArray((Int16)0x08);

			string yearString = datetime.Year.ToString();
			// A year with fewer than four digits gets "20" in front, so a two-digit year 99
			// becomes 2099 and each of the four Substring calls finds a character.
			if (yearString.Length < 4)
				yearString = "20" + yearString;

			byte[] Year1 = ToByteArray(Convert.ToByte(yearString.Substring(0, 1)));
			byte[] Year2 = ToByteArray(Convert.ToByte(yearString.Substring(1, 1)));
			byte[] Year3 = ToByteArray(Convert.ToByte(yearString.Substring(2, 1)));
			byte[] Year4 = ToByteArray(Convert.ToByte(yearString.Substring(3, 1)));
			byte[] Month = ToByteArray((Byte)datetime.Month);
			byte[] Day = ToByteArray((Byte)datetime.Day);
			byte[] Hour = ToByteArray((Byte)datetime.Hour);
			byte[] Minute = ToByteArray((Byte)datetime.Minute);
			byte[] Second = ToByteArray((Byte)datetime.Second);
			byte[] Reserved = ToByteArray((byte)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + 4 + 5 + Reserved.Length;

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            Year1,
			                            Year2,
			                            Year3,
			                            Year4,
			                            Month,
			                            Day,
			                            Hour,
			                            Minute,
			                            Second,
			                            Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetDeviceTimer;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Builds the same frame as SetDeviceTimer, command 0x22 included. Only the tag differs,
		/// and it routes the reply to OnSetTerminalTimer.
		/// </summary>
		public void SetTerminalTimer(int DeviceID, DateTime datetime)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x22);
			byte[] Len = ToByteArray((Int16)0x08);

			string yearString = datetime.Year.ToString();
			if (yearString.Length < 4)
				yearString = "20" + yearString;

			byte[] Year1 = ToByteArray(Convert.ToByte(yearString.Substring(0, 1)));
			byte[] Year2 = ToByteArray(Convert.ToByte(yearString.Substring(1, 1)));
			byte[] Year3 = ToByteArray(Convert.ToByte(yearString.Substring(2, 1)));
			byte[] Year4 = ToByteArray(Convert.ToByte(yearString.Substring(3, 1)));
			byte[] Month = ToByteArray((Byte)datetime.Month);
			byte[] Day = ToByteArray((Byte)datetime.Day);
			byte[] Hour = ToByteArray((Byte)datetime.Hour);
			byte[] Minute = ToByteArray((Byte)datetime.Minute);
			byte[] Second = ToByteArray((Byte)datetime.Second);
			byte[] Reserved = ToByteArray((byte)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + 4 + 5 + Reserved.Length;

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            Year1,
			                            Year2,
			                            Year3,
			                            Year4,
			                            Month,
			                            Day,
			                            Hour,
			                            Minute,
			                            Second,
			                            Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetTerminalTimer;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// new DateTime throws ArgumentOutOfRangeException for an impossible value such as month
		/// 13, before anything is sent.
		/// </summary>
		public void SetTerminalTimer(int DeviceID, int Year, int Month, int Day, int Hour, int Minute, int Second)
		{
			DateTime d = new DateTime(Year, Month, Day, Hour, Minute, Second);
			SetTerminalTimer(DeviceID, d);
		}

		/// <summary>
		/// Same check as the terminal overload: an invalid date throws before any byte is written.
		/// </summary>
		public void SetDeviceTimer(int DeviceID, int year, int month, int day, int hour, int minute, int second)
		{
			DateTime d = new DateTime(year, month, day, hour, minute, second);
			SetDeviceTimer(DeviceID, d);
		}

		/// <summary>
		/// The frame holds the address, command 0x25, a zero length word and the checksum slot. The
		/// input buffer is emptied before the write so an earlier late reply isn't taken as the
		/// count.
		/// </summary>
		public void GetRecordCount(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x25);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			// Escaping follows the checksum. DeviceID 0x7F gives 7F 00 7F 25 00 00 00 A4 7F, which
			// is sent as 7F 00 7E 5E 25 00 00 00 A4 7F.
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetRecordCount;
			serialPort1.DiscardInBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same frame as GetRecordCount. The tag makes serialPort1_DataReceived read the reply as a
		/// 32-bit count instead of a 16-bit one.
		/// </summary>
		public void GetTerminalRecordCount(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x25);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetTerminalRecordCount;
			serialPort1.DiscardInBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// The title is cut or zero-padded to 16 bytes in the system ANSI encoding. The copy length
		/// then comes from GetWordCount, which treats a byte of 128 or more as the first of a
		/// two-byte character and leaves out one cut at the 16th byte.
		/// </summary>
		public void SetTitle(int DeviceID, string Title)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x29); //41
			byte[] Len = ToByteArray((Int16)0x10);
			byte[] _Title = ToByteArray(Title, 16, (char)0, true);
			byte[] Title1 = new byte[16];
			// wl is at most 16, and Title1's bytes past it stay 0. Fifteen ASCII bytes followed by
			// a two-byte character give wl 15 and a final 0 byte.
			int wl = this.GetWordCount(_Title, 16);
			System.Array.Copy(_Title, Title1, wl);
			byte[] Reserved = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + Title1.Length + Reserved.Length;

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            Title1,
			                            Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetTitle;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}


		/// <summary>
		/// Command 0x31 with a zero length and no payload. The reply's bytes 6 to 8 go to
		/// OnGetVersion.
		/// </summary>
		public void Version(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x31);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);
			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetVersion;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same frame as Version. The tag routes the reply to OnGetTerminalVersion.
		/// </summary>
		public void TerminalVersion(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x31);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);
			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetTerminalVersion;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}


		/// <summary>
		/// Asks for record Index, sent in 2 bytes, with command 35 (0x23). DeviceID 1 and Index 5
		/// give 7F 00 01 23 00 02 00 05 00 2B 7F. The tag cmdGetRecord makes
		/// serialPort1_DataReceived wait 240 ms instead of 15 before reading. The first wait is a
		/// fixed 1000 ms, independent of TimeOut; resends use TimeOut.
		/// </summary>
		public void GetData(int DeviceID, int Index, Boolean isFirst)
		{
			serialPort1.DiscardInBuffer();
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)35);
			byte[] Len = ToByteArray((Int16)0x02);
			byte[] iIndex = ToByteArray((Int16)Index);
			byte[] NoData = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetRecord;
			serialPort1.DiscardOutBuffer();
			serialPort1.DiscardInBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
			BeginTimeOut(1000);

		}

		/// <summary>
		/// Same frame as GetData but tagged cmdGetRecordEx, so the reply is read after the normal
		/// 15 ms wait and goes to OnGetRecordEx. SpinWait(200) only spins briefly before the write.
		/// </summary>
		public void GetDataEx(int DeviceID, int Index, Boolean isFirst)
		{
			serialPort1.DiscardInBuffer();
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)35);
			byte[] Len = ToByteArray((Int16)0x02);
			byte[] iIndex = ToByteArray((Int16)Index);
			byte[] NoData = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetRecordEx;
			System.Threading.Thread.SpinWait(200);
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;

		}

		/// <summary>
		/// Like GetData, but the index is 4 bytes with length 4: Index 70000 is sent as 00 01 11
		/// 70. The reply goes to OnGetTerminalData with the whole buffer.
		/// </summary>
		public void GetTerminalData(int DeviceID, int Index)
		{
			serialPort1.DiscardInBuffer();
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)35);
			byte[] Len = ToByteArray((Int16)0x04);
			byte[] iIndex = ToByteArray(Index);
			byte[] NoData = ToByteArray((Int16)0x00);

			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetTerminalData;
			System.Threading.Thread.SpinWait(200);
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;

		}

		/// <summary>
		/// Command 0x62 to Target with a zero length. The calling thread sleeps 2 s before and 2 s
		/// after the write, so the call blocks about 4 s. On the UI thread no reply is handled
		/// during those sleeps; the final DoEvents lets a queued reply run before the method
		/// returns.
		/// </summary>
		public void GetFingerMarkLibState(int Target)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x62}; //98
			byte[] Len = new byte[] {0x00, 0x00};
			byte[] Reserved = new byte[] {0x00, 0x00};
			int DataLen = _Target.Length + CommandType.Length + Len.Length + Reserved.Length;


			byte[] data2 = CombineBytes(DataLen, _Target, CommandType, Len, Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetFingermarkState;
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			Thread.Sleep(2000);
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
			Thread.Sleep(2000);
			Application.DoEvents();
		}

		/// <summary>
		/// Pumps the message loop until timer3_Tick disables timer3, Interval ms later. Queued
		/// replies, timer1 ticks and user input all run inside this loop, so a caller can be
		/// re-entered while it waits.
		/// </summary>
		private void Delay(int Interval)
		{
			timer3.Interval = Interval;
			timer3.Enabled = true;
			do
			{
				System.Windows.Forms.Application.DoEvents();
			}
			while (timer3.Enabled == true);
		}

		/// <summary>
		/// Its only job is to end Delay's loop.
		/// </summary>
		private void timer3_Tick(System.Object sender, System.EventArgs e)
		{
			timer3.Enabled = false;
		}

		/// <summary>
		/// Command 0x64 with length 01 02 (258): a 2-byte Pos and exactly 256 data bytes. Longer
		/// FingerData is cut to 256 bytes and shorter data is zero-padded. Here timer1 is armed
		/// before the write.
		/// </summary>
		public void WriteFingermarkLib(int Target, int Pos, byte[] FingerData)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x64}; //100
			byte[] Len = {0x01, 0x02};
			byte[] FingerData2 = new byte[256];
			byte[] Pos2 = ToByteArray((Int16)Pos);
			if (FingerData.Length > 256)
				System.Array.Copy(FingerData, FingerData2, 256);
			else
				System.Array.Copy(FingerData, FingerData2, FingerData.Length);
			byte[] Reserved = new byte[] {0x00, 0x00};

			int DataLen = _Target.Length + CommandType.Length + Len.Length +
			              Pos2.Length + FingerData2.Length + Reserved.Length;


			byte[] data2 = CombineBytes(DataLen, _Target, CommandType, Len,
			                            Pos2, FingerData2, Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdWriteFingermarkInfo;
			BeginTimeOut();
			serialPort1.Write(data2, 0, data2.Length);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Command 0x63 with length 2 and the position. Both buffers are emptied just before the
		/// write, so only this reply is read.
		/// </summary>
		public void ReadFingermarkInfo(int Target, int Pos)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x63}; //99
			byte[] Len = {0, 0x02};
			byte[] Pos2 = ToByteArray((Int16)Pos);
			byte[] Reserved = new byte[] {0x00, 0x00};

			int DataLen = _Target.Length + CommandType.Length + Len.Length + Pos2.Length + Reserved.Length;


			byte[] data2 = CombineBytes(DataLen, _Target, CommandType, Len, Pos2, Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdReadFingermarkInfo;
			BeginTimeOut();
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Sends one item per call: Index as a single byte, count 1 and a 32-byte name. Length 0x22
		/// = 34 covers those 1 + 1 + 32 bytes. Index keeps only its low byte, so 300 is sent as 44.
		/// </summary>
		public void SetCheckItemTable(int Target, int Index, string ItemName)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x50}; //80
			byte[] Len = {0x00, 0x22};
			byte[] _Index = ToByteArray((Byte)Index);
			byte[] ItemCount = {1}; // must be 1;
			byte[] _ItemName = ToByteArray(ItemName, 32, (char)0, true);
			byte[] ItemName2 = new byte[32];
			int wl = this.GetWordCount(_ItemName, 32);
			System.Array.Copy(_ItemName, ItemName2, wl);
			byte[] Reserved = ToByteArray((Int16)0x00);

			int DataLen = _Target.Length + CommandType.Length + Len.Length + _Index.Length + ItemCount.Length + ItemName2.Length + Reserved.Length;

			byte[] data2 = CombineBytes(DataLen,
			                            _Target,
			                            CommandType,
			                            Len,
			                            _Index,
			                            ItemCount,
			                            ItemName2,
			                            Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetCheckItemsTable;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same layout as SetCheckItemTable with a 16-byte name and length 0x12 = 18 (1 + 1 + 16).
		/// Setting the tag before escaping instead of after makes no difference to the bytes.
		/// </summary>
		public void SetOptionTable(int Target, int Index, string OptionName)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x51}; //81
			byte[] Len = {0x00, 0x12};
			byte[] _Index = ToByteArray((Byte)Index);
			byte[] ItemCount = {1}; // must be 1;
			byte[] Reserved = ToByteArray((Int16)0x00);
			byte[] _ItemName = ToByteArray(OptionName, 16, (char)0, true);
			byte[] ItemName2 = new byte[16];
			int wl = this.GetWordCount(_ItemName, 16);
			System.Array.Copy(_ItemName, ItemName2, wl);
			int DataLen = _Target.Length + CommandType.Length + Len.Length + _Index.Length + ItemCount.Length + ItemName2.Length + Reserved.Length;
			byte[] data2 = CombineBytes(DataLen,
			                            _Target,
			                            CommandType,
			                            Len,
			                            _Index,
			                            ItemCount,
			                            ItemName2,
			                            Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			CmdType = F1CMD.cmdSetLogicOption;
			data2 = FilterSpecialByte(data2);
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Identical to SetOptionTable except for command 0x52 and the tag cmdSetUnitTable.
		/// </summary>
		public void SetUnitTable(int Target, int Index, string UnitName)
		{
			byte[] _Target = ToByteArray((Int16)Target);
			byte[] CommandType = {0x52}; //82
			byte[] Len = {0x00, 0x12};
			byte[] _Index = ToByteArray((Byte)Index);
			byte[] ItemCount = {1}; // must be 1;
			byte[] Reserved = ToByteArray((Int16)0x00);
			byte[] _ItemName = ToByteArray(UnitName, 16, (char)0, true);
			byte[] ItemName2 = new byte[16];
			int wl = this.GetWordCount(_ItemName, 16);
			System.Array.Copy(_ItemName, ItemName2, wl);

			int DataLen = _Target.Length + CommandType.Length + Len.Length + _Index.Length + ItemCount.Length + ItemName2.Length + Reserved.Length;
			byte[] data2 = CombineBytes(DataLen,
			                            _Target,
			                            CommandType,
			                            Len,
			                            _Index,
			                            ItemCount,
			                            ItemName2,
			                            Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetUnitTable;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}


		/// <summary>
		/// Private. Requests user Index (one byte, length 1) with command 0x42 and returns the
		/// escaped frame it wrote. The reply reaches OnGetUserInfo with the whole buffer.
		/// </summary>
		private byte[] GetUserInfo(int DeviceID, int Index)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x42}; //66
			byte[] Len = {0x00, 0x01};
			byte[] iIndex = ToByteArray((Byte)Index);
			byte[] NoData = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetUserInfo;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
			return data2;
		}

		/// <summary>
		/// Private. Works like GetUserInfo, but with a 2-byte index, length 2 and command 0x43. The
		/// reply's result byte decides whether BytesToSpotInfo runs.
		/// </summary>
		private byte[] GetSpotInfo(int DeviceID, int Index)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x43}; //67
			byte[] Len = {0x00, 0x02};
			byte[] iIndex = ToByteArray((Int16)Index);
			byte[] NoData = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdGetSpotInfo;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
			return data2;
		}

		/// <summary>
		/// Command 0x26 with no payload, sent after both buffers are emptied. The first wait is 10
		/// s; a resend through ReSendLastCommand waits TimeOut × 3 instead, which is 3 s at the
		/// default 1000.
		/// </summary>
		public void ClearData(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x26);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);
			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdClearDeviceData;
			serialPort1.DiscardOutBuffer();
			serialPort1.DiscardInBuffer();
			serialPort1.Write(data2, 0, data2.Length);

			BeginTimeOut(10000);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same frame as ClearData, tagged cmdClearTerminalData. It keeps the port buffers and
		/// waits TimeOut × 3. A resend waits only TimeOut, because ReSendLastCommand triples the
		/// wait for cmdClearDeviceData alone.
		/// </summary>
		public void ClearTerminalData(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = ToByteArray((Byte)0x26);
			byte[] NoData1 = ToByteArray((Int16)0x00);
			byte[] NoData2 = ToByteArray((Int16)0x00);
			int DataLen = _DeviceID.Length + CommandType.Length + NoData1.Length + NoData2.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, NoData1, NoData2);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdClearTerminalData;
			serialPort1.Write(data2, 0, data2.Length);

			BeginTimeOut(m_TimeOut * 3);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Command 0x40 with length 1 and the user index byte.
		/// </summary>
		public void SetCurrentUser(int DeviceID, byte Index)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x40}; //64
			byte[] Len = {0x00, 0x01};
			byte[] iIndex = ToByteArray(Index);
			byte[] NoData = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + iIndex.Length + NoData.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, iIndex, NoData);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetCurrentUser;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// The payload, length 0x1B = 27, is index 1 + name 10 + card 8 + WithFinger 2 + three
		/// finger checks of 2 bytes each. The name is cut to whole characters by GetWordCount.
		/// </summary>
		public void WriteUserInfo(int DeviceID, int Index, Int16 WithFinger, CPatrolManInfo info)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x27}; //39
			byte[] Len = {0x00, 0x1B};
			byte[] _Index = ToByteArray((byte)Index);
			byte[] _Name = ToByteArray(info.PatrolManName, 10, (char)0, true);
			byte[] Name = new byte[10];
			int wl = GetWordCount(_Name, 10);
			System.Array.Copy(_Name, Name, wl);

			// CardID is left-padded with '0' to 8 characters; longer text keeps its first 8 bytes.
			// Each digit becomes its value: '0' to '9' minus 48, and uppercase A to F, after a
			// further 7, give 10 to 15.
			byte[] _Card = ToByteArray(info.CardID, 8, (char)48, false);
			for (int i = 0; i < _Card.Length; i++)
			{
				_Card[i] = (byte)(_Card[i] - 48);
				if (_Card[i] > 9)
					_Card[i] = (byte)(_Card[i] - 7);
			}

			// Digit pairs are packed into the last four bytes, and the first four are 0: card
			// "1A2B" becomes 00 00 00 00 00 00 1A 2B. Copying back over _Card keeps its 8-byte
			// length for DataLen.
			byte[] PackedCard = new byte[8] {0, 0, 0, 0, (byte)((_Card[0] << 4) + _Card[1]), (byte)((_Card[2] << 4) + _Card[3]), (byte)((_Card[4] << 4) + _Card[5]), (byte)((_Card[6] << 4) + _Card[7])};
			Array.Copy(PackedCard, 0, _Card, 0, 8);

			byte[] _WithFingerCheck = ToByteArray(WithFinger);
			byte[] _Finger1 = ToByteArray((Int16)info.GetFingerCheck(1));
			byte[] _Finger2 = ToByteArray((Int16)info.GetFingerCheck(2));
			byte[] _Finger3 = ToByteArray((Int16)info.GetFingerCheck(3));
			byte[] _Reserved = {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + _Index.Length + Name.Length + _Card.Length + _WithFingerCheck.Length + _Finger1.Length * 3 + _Reserved.Length;

			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            _Index,
			                            Name,
			                            _Card,
			                            _WithFingerCheck,
			                            _Finger1,
			                            _Finger2,
			                            _Finger3,
			                            _Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetUser;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Returns how many bytes of data make up the leading characters, up to LimitLen. A byte of
		/// 128 or more counts as the first of a two-byte pair, which is left out when it doesn't fit
		/// whole. "AB" followed by one two-byte character gives 4.
		/// </summary>
		private int GetWordCount(byte[] data, int LimitLen)
		{
			int wLen = 0;
			for (int i = 0; i < data.Length && wLen < LimitLen; i++)
			{
				if (data[i] < 128)
				{
					wLen ++;
					continue;
				}
				else
				{
					if (wLen + 2 > LimitLen)
						break;
					wLen += 2;
					i ++;
					continue;
				}
			}

			return wLen;
		}

		/// <summary>
		/// Payload length 0x16C = 364: index 2 + finger flag 2 + item count 2 + name 20 + card 8 +
		/// 15 item slots of 22 bytes (330). The card is packed as in WriteUserInfo.
		/// </summary>
		public void WriteSpotInfo(int DeviceID, int Index, CSpotInfo SpotInfo)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x30}; //48
			byte[] Len = {0x01, 0x6C};
			byte[] _Index = ToByteArray((Int16)Index);
			int j = 0;
			byte[] _isFingerCheck = ToByteArray((Int16)SpotInfo.isFingerCheck);
			byte[] _TotalItem = ToByteArray((Int16)SpotInfo.TotalItem);
			byte[] _SpotName = ToByteArray(SpotInfo.SpotName, 20, (char)0, true);
			byte[] SpotName = new byte[20];
			int wl = this.GetWordCount(_SpotName, 20);
			System.Array.Copy(_SpotName, SpotName, wl);

			byte[] _Card = ToByteArray(SpotInfo.CardNumber, 8, (char)48, false);

			for (int i = 0; i < _Card.Length; i++)
			{
				_Card[i] = (byte)(_Card[i] - 48);
				if (_Card[i] > 9)
					_Card[i] = (byte)(_Card[i] - 7);
			}

			byte[] PackedCard = new byte[8] {0, 0, 0, 0, (byte)((_Card[0] << 4) + _Card[1]), (byte)((_Card[2] << 4) + _Card[3]), (byte)((_Card[4] << 4) + _Card[5]), (byte)((_Card[6] << 4) + _Card[7])};
			Array.Copy(PackedCard, 0, _Card, 0, 8);


			// Fifteen zeroed 22-byte slots, and slots past TotalItem go out as zeros. Because
			// there are only 15 entries, a TotalItem above 15 throws IndexOutOfRangeException
			// before anything is sent.
			byte[][] ItemsBuf =
			{
				new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],
				new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],
			};

			byte[] _LogicType = null;

			// must input the first item type from the user App 9 2006-7-5
			for (j = 0; j < SpotInfo.TotalItem; j++)
			{
				// Slot layout: bytes 0 and 1 hold the logic type (big-endian), 2 the unit index, 3
				// the item-name index, and 4 to 9 six bOrder bytes. bOrder must hold at least 6
				// bytes.
				ItemsBuf[j] = new byte[22];
				_LogicType = ToByteArray((Int16)SpotInfo.Items[j].isLogicType);
				Array.Copy(_LogicType, 0, ItemsBuf[j], 0, 2);
				Array.Copy(ToByteArray(SpotInfo.Items[j].UnitIndex), 0, ItemsBuf[j], 2, 1);
				Array.Copy(ToByteArray(SpotInfo.Items[j].ItemNameIndex), 0, ItemsBuf[j], 3, 1);

				Array.Copy(SpotInfo.Items[j].bOrder, 0, ItemsBuf[j], 4, 6);
				// Type 0 carries three limits, each cast to int and written as 4 big-endian bytes
				// at 10, 14 and 18. Any other type has zeros at 10 to 12, its default value at 13
				// and zeros at 14 to 21.
				if (SpotInfo.Items[j].isLogicType == 0)
				{
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[0]), 0, ItemsBuf[j], 10, 4);
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[1]), 0, ItemsBuf[j], 14, 4);
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[2]), 0, ItemsBuf[j], 18, 4);
				}
				else
				{
					ItemsBuf[j][10] = 0;
					ItemsBuf[j][11] = 0;
					ItemsBuf[j][12] = 0;
					ItemsBuf[j][13] = SpotInfo.Items[j].LogicDefaultValue;

					byte[] Reserved = new byte[11];
					Array.Copy(Reserved, 0, ItemsBuf[j], 14, 8);
				}
			}

			byte[] _Items = new byte[330];
			for (j = 0; j < 15; j++)
			{
				Array.Copy(ItemsBuf[j], 0, _Items, j * 22, 22);
			}

			byte[] _Reserved = {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + _Index.Length +
			              _isFingerCheck.Length + _TotalItem.Length + SpotName.Length + _Card.Length + 330 + _Reserved.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID,
			                            CommandType,
			                            Len,
			                            _Index,
			                            _isFingerCheck,
			                            _TotalItem,
			                            SpotName,
			                            _Card,
			                            _Items,
			                            _Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			// Both buffers are emptied before the write. CmdType is set after the write but before
			// Delay(10) pumps messages, so a reply handled inside Delay is already dispatched as
			// cmdSetSportInfo.
			serialPort1.DiscardOutBuffer();
			serialPort1.DiscardInBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			CmdType = F1CMD.cmdSetSportInfo;
			Delay(10);
			// The first wait is 1080 × 3 = 3240 ms; resends use TimeOut.
			BeginTimeOut(1080 * 3);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;

		}

		/// <summary>
		/// _Plant has 0x8A = 138 bytes: [0] Index, [1] device count capped at 50, [2]
		/// NeedForFinger, [3] 0, [4..7] packed card, [8..37] a 30-byte name, then 50 two-byte
		/// device IDs at 38 + 2i. Returns the escaped frame it sent.
		/// </summary>
		public byte[] WritePlantInfo(int DeviceID, byte Index, CPlantInfo p)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x44}; //68
			byte[] Len = ToByteArray((Int16)0x8A);
			byte[] _Plant = new byte[0x8A];

			_Plant[0] = Index;

			if (p.DeviceList.Count > 50)
				_Plant[1] = 50;
			else
				_Plant[1] = (byte)p.DeviceList.Count;

			_Plant[2] = (byte)p.NeedForFinger;

			byte[] _Card = ToByteArray(p.CardID, 8, (char)48, false);
			for (int i = 0; i < _Card.Length; i++)
			{
				_Card[i] = (byte)(_Card[i] - 48);
				if (_Card[i] > 9)
					_Card[i] = (byte)(_Card[i] - 7);
			}

			byte[] PackedCard = new byte[8] {0, 0, 0, 0, (byte)((_Card[0] << 4) + _Card[1]), (byte)((_Card[2] << 4) + _Card[3]), (byte)((_Card[4] << 4) + _Card[5]), (byte)((_Card[6] << 4) + _Card[7])};
			// Only the four packed bytes are copied, so card "1A2B" puts 00 00 1A 2B at bytes 4 to
			// 7.
			Array.Copy(PackedCard, 4, _Plant, 4, 4);

			// The name is zero-padded or cut at exactly 30 bytes in Encoding.Default, without
			// GetWordCount.
			byte[] _Name = ToByteArray(p.PlantName, 30, (char)0, true);
			Array.Copy(_Name, 0, _Plant, 8, 30);

			// Devices past the 50th are left out, and the unused part of the 100-byte list stays
			// 0. Each ID keeps its low 16 bits, big-endian.
			for (int i = 0; i < p.DeviceList.Count && i < 50; i++)
			{
				byte[] _Device = ToByteArray((Int16)p.DeviceList[i]);
				Array.Copy(_Device, 0, _Plant, 38 + (i << 1), 2);
			}

			byte[] _Reserved = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + _Plant.Length + _Reserved.Length;
			byte[] data2 = CombineBytes(DataLen,
			                            _DeviceID,
			                            CommandType,
			                            Len,
			                            _Plant,
			                            _Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			serialPort1.Write(data2, 0, data2.Length);
			CmdType = F1CMD.cmdWritePlantInfo;
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
			return data2;
		}

		/// <summary>
		/// Uses the same command byte 0x30 and item slots as WriteSpotInfo, but with a 30-byte
		/// name, no card field and length 0x16E = 366 (2 + 2 + 2 + 30 + 330). The reply goes to
		/// OnWriteMachineInfo, and the escaped frame is returned.
		/// </summary>
		public byte[] WriteMachineInfo(int DeviceID, int Index, CSpotInfo SpotInfo)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x30}; //48
			byte[] Len = {0x01, 0x6E};
			byte[] _Index = ToByteArray((Int16)Index);
			int j = 0;
			byte[] _isFingerCheck = ToByteArray((Int16)SpotInfo.isFingerCheck);
			byte[] _TotalItem = ToByteArray((Int16)SpotInfo.TotalItem);
			byte[] _SpotName = ToByteArray(SpotInfo.SpotName, 30, (char)0, true);

			byte[][] ItemsBuf =
			{
				new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],
				new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],new byte[22],
			};

			byte[] _LogicType = null;

			// must input the first item type from the user App 9 2006-7-5
			for (j = 0; j < SpotInfo.TotalItem; j++)
			{
				ItemsBuf[j] = new byte[22];
				_LogicType = ToByteArray((Int16)SpotInfo.Items[j].isLogicType);
				Array.Copy(_LogicType, 0, ItemsBuf[j], 0, 2);
				Array.Copy(ToByteArray(SpotInfo.Items[j].UnitIndex), 0, ItemsBuf[j], 2, 1);
				Array.Copy(ToByteArray(SpotInfo.Items[j].ItemNameIndex), 0, ItemsBuf[j], 3, 1);

				Array.Copy(SpotInfo.Items[j].bOrder, 0, ItemsBuf[j], 4, 6);
				if (SpotInfo.Items[j].isLogicType == 0)
				{
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[0]), 0, ItemsBuf[j], 10, 4);
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[1]), 0, ItemsBuf[j], 14, 4);
					Array.Copy(ToByteArray((int)SpotInfo.Items[j].bLimit[2]), 0, ItemsBuf[j], 18, 4);
				}
				else
				{
					ItemsBuf[j][10] = 0;
					ItemsBuf[j][11] = 0;
					ItemsBuf[j][12] = 0;
					ItemsBuf[j][13] = SpotInfo.Items[j].LogicDefaultValue;

					byte[] Reserved = new byte[11];
					Array.Copy(Reserved, 0, ItemsBuf[j], 14, 8);
				}
			}

			byte[] _Items = new byte[330];
			for (j = 0; j < 15; j++)
			{
				Array.Copy(ItemsBuf[j], 0, _Items, j * 22, 22);
			}

			byte[] _Reserved = {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + _Index.Length +
			              _isFingerCheck.Length + _TotalItem.Length + _SpotName.Length + 330 + _Reserved.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID,
			                            CommandType,
			                            Len,
			                            _Index,
			                            _isFingerCheck,
			                            _TotalItem,
			                            _SpotName,
			                            _Items,
			                            _Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			serialPort1.Write(data2, 0, data2.Length);
			CmdType = F1CMD.cmdWriteMachineInfo;
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;

			return data2;
		}


		/// <summary>
		/// Sends one block: a 4-byte big-endian offset, then FontData, with the length field fixed
		/// at 0x0104 = 260 (4 + 256). The frame size follows FontData.Length, and the first wait is
		/// 4 s.
		/// </summary>
		public void WriteFont(int DeviceID, bool More, int offset, byte[] FontData)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x32}; //50
			byte[] Len = {0x01, 0x4};
			byte[] PackID = new byte[1];
			byte[] Data = ToByteArray(offset);
			if (More)
				PackID[0] = 0;
			else
				PackID[0] = 1;
			byte[] _Reserved = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length +
			              Data.Length + FontData.Length + _Reserved.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len,
			                            Data, FontData, _Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetFont;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut(4000);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Same layout as WriteFont with command 0x34. Both buffers are emptied first, and the
		/// first wait is 8 s.
		/// </summary>
		public void WriteResource(int DeviceID, bool More, int offset, byte[] Data)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x34}; //52
			byte[] Len = {0x01, 0x4};
			byte[] PackID = new byte[1];
			byte[] _Offset = ToByteArray(offset);
			if (More)
				PackID[0] = 0;
			else
				PackID[0] = 1;

			byte[] _Reserved = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length +
			              _Offset.Length + Data.Length + _Reserved.Length;

			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len,
			                            _Offset, Data, _Reserved);
			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetResource;
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut(8000);
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Writes the stored, already escaped frame again without rebuilding it, so the bytes match
		/// the first send. OnRetrying fires before the write with m_CurrentRetry, which timer1_Tick
		/// and serialPort1_DataReceived raise before calling. A stored frame that doesn't start
		/// with 0x7F throws; a missing or empty one returns without writing or arming timer1.
		/// </summary>
		public void ReSendLastCommand()
		{
			if (m_LastCommand == null)
				return;
			if (m_LastCommand.Length <= 0)
				return;
			if (m_LastCommand[0] != '\x7f')
			{
				throw new Exception("There latest command contains some invalid data");
			}
			CmdType = m_LastCmdType;
			virOnRetrying(m_CurrentRetry);
			serialPort1.Write(m_LastCommand, 0, m_LastCommand.Length);
			// Only cmdClearDeviceData gets the longer wait of TimeOut × 3. Every other resend
			// waits TimeOut, whatever its first wait was.
			if (CmdType == F1CMD.cmdClearDeviceData)
				BeginTimeOut(m_TimeOut * 3);
			else
				BeginTimeOut();
		}

		/// <summary>
		/// Command 0x61 with zero length and no payload.
		/// </summary>
		public void ClearFingerprint(int DeviceID)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x61}; //97
			byte[] Len = {0x00, 0x00};
			byte[] _Reserved = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + _Reserved.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, _Reserved);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdClearFingerPrint;
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// Builds a 288-byte block (length 0x0120). At 0 goes the host as an AT+HDNSGETIP line with
		/// the name upper-cased and CR appended, cut to 79 bytes. At 80 goes "," + Port + CR, cut
		/// to 7; at 96 the upper-cased APN line, cut to 64; at 160 the credentials, cut to 128.
		/// HostName and APN must not be null.
		/// </summary>
		public void SetGPRS2(int DeviceID, string HostName, string Port, string APN, string User, string Password)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x73}; //115
			byte[] Len = {0x01, 0x20};
			byte[] HostName2 = ToByteArray("AT+HDNSGETIP=\"" + HostName.ToUpper() + "\"" + "\x0d");
			byte[] Port2 = ToByteArray("," + Port + "\x0d");
			byte[] APN2 = ToByteArray(APN.ToUpper() + "\x0d");
			// A null User or Password is sent as an empty quoted field.
			string User2 = (User == null ? "" : User);
			string Password2 = (Password == null ? "" : Password);
			string Credentials = (APN.Length > 64 ? APN.Substring(0, 64) : APN).ToUpper();
			// APN "net", no user and password "pw" give "NET","","pw" followed by a 0 byte.
			Credentials = "\"" + Credentials + "\"" + "," +
			        "\"" + (User2.Length > 30 ? User2.Substring(0, 30) : User2) + "\"" + "," +
			        "\"" + (Password2.Length > 30 ? Password2.Substring(0, 30) : Password2) + "\"" + "\0";

			// APN is cut to 64 characters and upper-cased as in its own line; user and password are
			// cut to 30 and sent as given.
			byte[] _Credentials = ToByteArray(Credentials);

			byte[] APNPhy = new byte[288];
			Array.Copy(HostName2, APNPhy, HostName2.Length > 79 ? 79 : HostName2.Length);
			// Port "8080" fills 6 of the 7 bytes with 2C 38 30 38 30 0D; a longer port text loses
			// its tail, CR included.
			Array.Copy(Port2, 0, APNPhy, 80, Port2.Length > 7 ? 7 : Port2.Length);
			Array.Copy(APN2, 0, APNPhy, 80 + 16, APN2.Length > 64 ? 64 : APN2.Length);
			Array.Copy(_Credentials, 0, APNPhy, 160, _Credentials.Length > 128 ? 128 : _Credentials.Length);

			byte[] _Reserved1 = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + APNPhy.Length + _Reserved1.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, APNPhy, _Reserved1);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetGPRS;
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}

		/// <summary>
		/// A shorter 112-byte variant (length 0x70). The host and port lines sit at 0 and 80 as in
		/// SetGPRS2, followed by the upper-cased ISP line with CR, cut to 16 bytes, at 96. HostName
		/// and ISP must not be null.
		/// </summary>
		public void SetGPRS(int DeviceID, string HostName, string Port, string ISP)
		{
			byte[] _DeviceID = ToByteArray((Int16)DeviceID);
			byte[] CommandType = {0x73}; //115
			byte[] Len = {0x00, 0x70};

			byte[] HostName2 = ToByteArray("AT+HDNSGETIP=\"" + HostName.ToUpper() + "\"" + "\x0d");
			byte[] Port2 = ToByteArray("," + Port + "\x0d");
			byte[] ISP2 = ToByteArray(ISP.ToUpper() + "\x0d");
			byte[] ISPPhy = new byte[112];
			Array.Copy(HostName2, ISPPhy, HostName2.Length > 79 ? 79 : HostName2.Length);
			Array.Copy(Port2, 0, ISPPhy, 80, Port2.Length > 7 ? 7 : Port2.Length);
			Array.Copy(ISP2, 0, ISPPhy, 80 + 16, ISP2.Length > 16 ? 16 : ISP2.Length);
			byte[] _Reserved1 = new byte[] {0x00, 0x00};
			int DataLen = _DeviceID.Length + CommandType.Length + Len.Length + ISPPhy.Length + _Reserved1.Length;
			byte[] data2 = CombineBytes(DataLen, _DeviceID, CommandType, Len, ISPPhy, _Reserved1);

			int chksum = CheckSum(data2);
			WriteCheckSumToCMD(chksum, data2);
			data2 = FilterSpecialByte(data2);
			CmdType = F1CMD.cmdSetGPRS;
			serialPort1.DiscardInBuffer();
			serialPort1.DiscardOutBuffer();
			serialPort1.Write(data2, 0, data2.Length);
			BeginTimeOut();
			m_LastCmdType = CmdType;
			m_LastCommand = data2;
		}



		/// <summary>
		/// Undoes FilterSpecialByte: 7E 5E becomes 7F, 7E 5D becomes 7E, and every other byte is
		/// copied. 7F 01 7E 5E 02 7F decodes to 7F 01 7F 02 7F. The result is one byte shorter per
		/// escape pair, and the zero tail after the frame is kept.
		/// </summary>
		private byte[] Decode(byte[] dat)
		{
			ArrayList ar = new ArrayList();
			int i;
			// Stops one short of the end so dat[i + 1] stays in range; the last byte is added after
			// the loop unless an escape pair took it.
			for (i = 0; i < dat.Length - 1; i++)
			{
				if (dat[i] == 0x7e && dat[i + 1] == 0x5e)
				{
					ar.Add((byte)0x7f);
					i ++;
				}
				else if (dat[i] == 0x7e && dat[i + 1] == 0x5d)
				{
					ar.Add((byte)0x7e);
					i ++;
				}
				else
				{
					ar.Add(dat[i]);
				}
			}

			if (i == dat.Length - 1)
			{
				ar.Add(dat[dat.Length - 1]);
			}

			byte[] mm = new byte[ar.Count];
			try
			{
				for (i = 0; i < ar.Count; i++)
				{
					mm[i] = Convert.ToByte(ar[i]);
				}
			}
			catch (Exception)
			{
			}
			return mm;
		}

		/// <summary>
		/// Escapes every byte between the flags: 7F becomes 7E 5E and 7E becomes 7E 5D. The first
		/// and last bytes are written as 7F whatever they held. It must run after
		/// WriteCheckSumToCMD, because the sum covers unescaped bytes and the checksum bytes
		/// themselves may need escaping: 00 7F goes out as 00 7E 5E.
		/// </summary>
		private byte[] FilterSpecialByte(byte[] dat)
		{
			ArrayList ar = new ArrayList();
			int i = 0;
			ar.Add((byte)0x7f);
			for (i = 1; i < dat.Length - 1; i++)
			{
				if (dat[i] == 0x7f)
				{
					ar.Add((byte)0x7e);
					ar.Add((byte)0x5e);
				}
				else if (dat[i] == 0x7e)
				{
					ar.Add((byte)0x7e);
					ar.Add((byte)0x5d);
				}
				else
				{
					ar.Add(dat[i]);
				}
			}
			ar.Add((byte)0x7f);

			byte[] mm = new byte[ar.Count];

			for (i = 0; i < ar.Count; i++)
			{
				mm[i] = Convert.ToByte(ar[i].ToString());
			}
			return mm;

		}

		/// <summary>
		/// Lays the parts end to end from index 1 in an array of len + 2 bytes and sets 7F at both
		/// ends. len must equal the parts' total length: a larger len leaves zero bytes before the
		/// closing flag, and a smaller one makes CopyTo throw. Most callers end with a 2-byte zero
		/// part that WriteCheckSumToCMD later overwrites.
		/// </summary>
		private byte[] CombineBytes(int len, params byte[][] bytes)
		{
			byte[] ret = new byte[len + 2];
			int p = 1;
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i].CopyTo(ret, p);
				p = p + bytes[i].Length;
			}

			ret[0] = 0x7f;
			ret[len + 1] = 0x7f;
			return ret;
		}

		/// <summary>
		/// Encodes with the CodePage setting, 936 unless changed; the GPRS strings go through here.
		/// </summary>
		private byte[] ToByteArray(string str)
		{
			return System.Text.Encoding.GetEncoding(m_CodePage).GetBytes(str);
		}

		/// <summary>
		/// Fixed-length encoding in Encoding.Default. Text of FixLen bytes or more keeps its first
		/// FixLen bytes. Shorter text is padded with FillWithChar after it when AppendToTail is
		/// true, and before it otherwise: "AB" with 4, '0', false gives 30 30 41 42.
		/// </summary>
		private byte[] ToByteArray(string str, int FixLen, char FillWithChar, bool AppendToTail)
		{
			byte[] s = System.Text.Encoding.Default.GetBytes(str);
			byte[] ret = new byte[FixLen];
			if (s.Length >= FixLen)
			{
				Array.Copy(s, 0, ret, 0, FixLen);
			}
			else
			{
				if (AppendToTail == true)
				{
					s.CopyTo(ret, 0);
					for (int i = s.Length; i < FixLen; i++)
						ret[i] = (byte)FillWithChar;
				}
				else
				{
					Array.Copy(s, 0, ret, FixLen - s.Length, s.Length);
					for (int i = 0; i < FixLen - s.Length; i++)
					{
						ret[i] = (byte)FillWithChar;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns 2 big-endian bytes by reversing BitConverter's output; on a little-endian
		/// machine 0x1234 gives 12 34.
		/// </summary>
		private byte[] ToByteArray(Int16 value)
		{
			byte[] array = BitConverter.GetBytes(value);
			byte[] tgt = new byte[2];
			for (int i = 0; i < 2; i++)
			{
				tgt[1 - i] = array[i];
			}
			return tgt;

		}

		/// <summary>
		/// Returns 4 big-endian bytes the same way: 0x01020304 gives 01 02 03 04 on a little-endian
		/// machine.
		/// </summary>
		private byte[] ToByteArray(Int32 value)
		{
			byte[] array = BitConverter.GetBytes(value);
			byte[] tgt = new byte[4];
			tgt[0] = array[3];
			tgt[1] = array[2];
			tgt[2] = array[1];
			tgt[3] = array[0];
			return tgt;

		}

		private byte[] ToByteArray(Byte value)
		{
			byte[] array = new byte[1];
			array[0] = value;
			return array;
		}

		/// <summary>
		/// Sums bytes 1 through Length-4 of the unescaped frame and keeps the low 16 bits. That is
		/// every byte after the opening 0x7F, up to but not including the two checksum bytes. For
		/// GetDeviceID's frame 7F FF FF 20 00 00 00 00 7F the sum is 0xFF + 0xFF + 0x20 = 0x21E.
		/// </summary>
		private int CheckSum(byte[] bt)
		{
			Int64 sum = 0;

			int i = 0;
			for (i = 1; i < bt.Length - 3; i++)
			{
				sum = sum + bt[i];
			}

			sum = 0xFFFF & sum;
			return (Int32)sum;
		}

		/// <summary>
		/// Stores the sum big-endian in the two bytes before the closing flag, the slot that
		/// CheckSum leaves out. A frame shorter than 3 bytes is left unchanged.
		/// </summary>
		private void WriteCheckSumToCMD(int chksum, byte[] cmd)
		{
			int len = cmd.Length - 3;
			if (len < 0)
				return;

			cmd[len] = (byte)(chksum >> 8);
			cmd[len + 1] = (byte)(chksum & 0xff);
		}

		/// <summary>
		/// Builds 7A, one byte per character, then 0D. Each byte is "0x3" plus the character read
		/// as hex, so a digit becomes its ASCII code: "12" gives 7A 31 32 0D.
		/// </summary>
		private byte[] Str2CmdByte(string str)
		{
			byte[] s = new byte[System.Text.Encoding.Default.GetByteCount(str) + 2];
			s[0] = 0x7a;
			//指令标志
			for (int i = 0; i < System.Text.Encoding.Default.GetByteCount(str); i++)
			{
				s[i + 1] = System.Convert.ToByte("0x3" + bSubString(str, i, 1), 16);
			}
			s[str.Length + 1] = 0x0d; //强制换行
			return s;
		}

		/// <summary>
		/// Takes len bytes of s in the CodePage encoding, starting at byte start, and decodes them
		/// with Encoding.Default. At an even index followed by a zero byte it keeps the byte and
		/// skips the zero.
		/// </summary>
		private string bSubString(string s, int start, int len)
		{
			byte[] ss = System.Text.Encoding.GetEncoding(m_CodePage).GetBytes(s);
			byte[] bb = new byte[len];
			int i = 0;
			int j = 0;
			for (i = start; i <= ss.Length && j < len; i++)
			{
				if ((i % 2 == 0) && (ss[i + 1] == 0))
				{
					bb[j] = ss[i];
					j++;
					i++;
				}
				else
				{
					bb[j] = ss[i];
					j++;
				}
			}

			return System.Text.Encoding.Default.GetString(bb);
		}

		/// <summary>
		/// Joins the lowercase hex of each Encoding.Default byte without padding: "AB" gives
		/// "4142", and a byte 0x0A adds just "a".
		/// </summary>
		private string ToDoubleByteString(string str)
		{
			string tmp = "";
			int l = System.Text.Encoding.Default.GetByteCount(str);
			byte[] s = System.Text.Encoding.Default.GetBytes(str);
			for (int i = 0; i < l; i++)
			{
				tmp = tmp + System.Convert.ToString(s[i], 16);
			}
			return tmp;
		}

		private byte[] Str2CmdByte(string str, int start, int end)
		{
			int cnt = end - start;
			byte[] s = new byte[cnt + 2];
			s[0] = System.Convert.ToByte("0x" + str.Substring(0, 2), 16);
			//指令标志
			for (int i = start; i < end; i++)
			{
				s[i - (start)] = System.Convert.ToByte("0x3" + bSubString(str, i, 1), 16);
			}
			s[cnt + 1] = 0x0d; //强制换行
			return s;
		}

		/// <summary>
		/// Lowercase hex left-padded with '0' to len; longer results are kept whole. 255 with len 4
		/// gives "00ff", and 0x12345 with len 4 gives "12345".
		/// </summary>
		private string ToFixHex(int value, int len)
		{
			string tmpstr = System.Convert.ToString(value, 16);
			if (tmpstr.Length < len)
			{
				tmpstr = (new String('0', len - tmpstr.Length)) + tmpstr;
			}

			return tmpstr;
		}

		/// <summary>
		/// Parses Value as a decimal Int32 first, so "255" gives the same as 255. Text that isn't a
		/// number throws FormatException.
		/// </summary>
		private string ToFixHex(string Value, int len)
		{
			var i = System.Convert.ToInt32(Value);
			return ToFixHex(i, len);

		}

		/// <summary>
		/// l counts bytes in Encoding.Default, while the padding adds len − l characters, so
		/// single-byte text ends up len bytes long: "AB", 5, '0', tail gives "AB000". Text of len
		/// bytes or more is cut by bSubString when FixLen is true.
		/// </summary>
		private string FixString(string s, int len, char PlaceHolder, bool AttachTail, bool FixLen)
		{
			int l = System.Text.Encoding.Default.GetByteCount(s);
			if (l >= len)
			{
				if (FixLen)
				{
					return this.bSubString(s, 0, len);
				}
			}

			string padding = (new String(PlaceHolder, len - l));

			if (AttachTail)
				return s + padding;
			else
				return padding + s;


		}

		private int BytesToSpotInfo(CSpotInfo SpotInfo, byte[] Data)
		{
			string p = System.Text.Encoding.Default.GetString(Data, 10, 22);


			return 0;
		}
		#endregion

		#region Override method

		/// <summary>
		/// These Write overloads pass straight to serialPort1. No framing, checksum, escaping,
		/// CmdType change or reply timer is applied, so a reply to raw bytes is dispatched as
		/// whatever CmdType the last command left.
		/// </summary>
		public void Write(char[] data, int offset, int length)
		{
			serialPort1.Write(data, offset, length);
		}

		public void Write(string data)
		{
			serialPort1.Write(data);
		}

		public void Write(byte[] data, int offset, int length)
		{
			serialPort1.Write(data, offset, length);
		}

		/// <summary>
		/// Reads straight from serialPort1, and bytes taken here are no longer there for
		/// serialPort1_DataReceived or timer4_Tick.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			return serialPort1.Read(buffer, offset, count);
		}

		public int Read(char[] buffer, int offset, int count)
		{
			return serialPort1.Read(buffer, offset, count);
		}
		#endregion

		#region public Method

		public void OpenMeter()
		{

			try
			{
				try
				{
					// Closing first lets OpenMeter run again on a port that is already open, and
					// any failure to close is ignored.
					serialPort1.Close();
				}
				catch
				{

				}
				tReceiveTimer.Stop();
				try
				{
					// A threshold of 1 makes DataReceived fire as soon as one byte arrives.
					// serialPort1_DataReceived then waits for the rest of the reply itself.
					serialPort1.ReceivedBytesThreshold = 1;
				}
				catch (NotImplementedException)
				{
					// Mono's SerialPort has no threshold (it raises no DataReceived of its own).
				}

				serialPort1.Open();
				m_Opened = true;
				OpenMeterEventArgs e = new OpenMeterEventArgs(true, 0, serialPort1.PortName + " is ready");
				virOnOpenMeter(e);
				// Removing the handler before adding it keeps a single subscription however often
				// OpenMeter runs; removing an absent handler does nothing.
				serialPort1.DataReceived -= serialPort1_DataReceived;
				serialPort1.DataReceived += serialPort1_DataReceived;
			}
			catch (System.Exception exp)
			{
				// The flag is cleared and the exception goes on to the caller.
				m_Opened = false;
				throw exp;
			}
		}

		/// <summary>
		/// Closes the port, clears the flag that PortOpened reports, and stops tReceiveTimer and
		/// the timer4 polling.
		/// </summary>
		public void CloseMeter()
		{
			serialPort1.Close();
			m_Opened = false;
			tReceiveTimer.Stop();
			tReceiveTimer.Enabled = false;
			timer4.Enabled = false;
		}
		#endregion

		#region Properties
		protected byte[] ReceiveData
		{
			set
			{
				m_ReceiveData = value;
			}
		}
		public int CodePage
		{
			get
			{
				return m_CodePage;
			}
			set
			{
				// The value is checked by asking for its Encoding. An unknown code page throws,
				// and the field is set to 437 before the exception is rethrown.
				try
				{
					System.Text.Encoding.GetEncoding(value);
					m_CodePage = value;
				}
				catch (System.Exception exp)
				{
					m_CodePage = 437;
					throw exp;
				}
			}
		}
		public int TimeOut
		{
			get
			{
				return m_TimeOut;
			}
			set
			{
				// timer1.Interval is set first and rejects values below 1 with an exception, which
				// leaves m_TimeOut unchanged. Every later BeginTimeOut() and resend uses the new
				// value, and ClearTerminalData triples it.
				timer1.Interval = value;
				m_TimeOut = value;
			}
		}
		public int RetryTimes
		{
			get
			{
				return m_RetryTimes;
			}
			set
			{
				// 0 is allowed: the first timeout tick or garbled reply then raises OnTimeOut with
				// no resend. A negative value throws and keeps the old count.
				if (value < 0)
				{
					throw new Exception("The retry times must larger than 0");
				}
				else
				{
					m_RetryTimes = value;
				}
			}
		}
		public bool PortRemoved
		{
			get
			{
				return m_PortRemoved;
			}
			set
			{
				m_PortRemoved = value;
			}
		}
		/// <summary>
		/// Reports m_Opened, not serialPort1.IsOpen, so the two differ if the port closes without
		/// CloseMeter.
		/// </summary>
		public bool PortOpened
		{
			get
			{
				return m_Opened;
			}
		}
		/// <summary>
		/// Each setter from here on writes serialPort1 first and then the field. When the port
		/// rejects a value, such as a buffer size or port name while it is open, the exception
		/// leaves the field unchanged.
		/// </summary>
		public Int32 WriteTimeOut
		{
			get
			{
				return this.m_WriteTimeOut;
			}
			set
			{
				this.serialPort1.WriteTimeout = value;
				this.m_WriteTimeOut = value;
			}
		}
		public Int32 WriteBufferSize
		{
			get
			{
				return this.m_WriteBufferSize;
			}
			set
			{
				this.serialPort1.WriteBufferSize = value;
				this.m_WriteBufferSize = value;
			}
		}
		public StopBits StopBits
		{
			get
			{
				return this.m_StopBits;
			}
			set
			{
				this.serialPort1.StopBits = value;
				this.m_StopBits = value;
			}
		}

		public bool RtsEnable
		{

			get
			{
				return this.m_RtsEnable;
			}
			set
			{
				this.serialPort1.RtsEnable = value;
				this.m_RtsEnable = value;
			}
		}
		/// <summary>
		/// OpenMeter resets the port's threshold to 1 but not this field, so after an open the
		/// getter can differ from the port.
		/// </summary>
		public Int32 RecieveBytesThreshold
		{
			get
			{
				return this.m_ReceiveBytesThreshold;
			}
			set
			{
				this.serialPort1.ReceivedBytesThreshold = value;
				this.m_ReceiveBytesThreshold = value;
			}
		}
		public Int32 ReadTimeOut
		{
			get
			{
				return this.m_ReadTimeOut;
			}
			set
			{
				this.serialPort1.ReadTimeout = value;
				this.m_ReadTimeOut = value;
			}
		}
		public Int32 ReadBufferSize
		{
			get
			{
				return this.m_ReadBufferSize;
			}
			set
			{
				this.serialPort1.ReadBufferSize = value;
				this.m_ReadBufferSize = value;
			}
		}
		public Parity Parity
		{

			get
			{
				return this.m_Parity;
			}
			set
			{
				this.serialPort1.Parity = value;
				this.m_Parity = value;
			}

		}
		public bool DtrEnable
		{
			get
			{
				return this.m_DtrEnable;
			}
			set
			{
				this.serialPort1.DtrEnable = value;
				this.m_DtrEnable = value;
			}
		}
		public Handshake HandShake
		{
			get
			{
				return this.m_HandShake;
			}
			set
			{
				this.serialPort1.Handshake = value;
				this.m_HandShake = value;
			}
		}
		public bool DiscardNull
		{
			get
			{
				return this.m_DiscardNull;
			}
			set
			{
				this.serialPort1.DiscardNull = value;
				this.m_DiscardNull = value;
			}
		}
		public Int32 DataBits
		{
			get
			{
				return this.m_DataBits;
			}
			set
			{
				this.serialPort1.DataBits = value;
				this.m_DataBits = value;
			}
		}

		/// <summary>
		/// Must be set while the port is closed; OpenMeter then opens the newly named port.
		/// </summary>
		public string COMPort
		{
			get
			{
				return this.m_ComPort;
			}
			set
			{
				this.serialPort1.PortName = value;
				this.m_ComPort = value;
			}
		}
		public Int32 BaudRate
		{
			get
			{
				return this.m_BaudRate;
			}
			set
			{
				this.serialPort1.BaudRate = value;
				this.m_BaudRate = value;
			}
		}

		#endregion

		#region Components
		/// <summary>
		/// Created in InitializeComponent: timer1 (1000 ms) is the reply timer, timer3 paces Delay,
		/// and timer4 (1 ms) drives the polling path.
		/// </summary>
		private System.IO.Ports.SerialPort serialPort1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Timer timer2;
		private System.Windows.Forms.Timer timer3;
		private System.Windows.Forms.Timer timer4;
		#endregion

		/// <summary>
		/// Tags for the pending command. They are never written to the port: CmdType uses them only
		/// to choose how a reply is handled. Many equal the sent command byte plus 0x10
		/// (GetDeviceID sends 0x20 and is tagged 0x30). The terminal variants get values of their
		/// own, so their replies can be handled differently.
		/// </summary>
		public enum F1CMD : int
		{
			cmdNone = -1,

			cmdGetDeviceID = 0x30, // 设备获取设备ID，设备去应答自己的设备ID
			cmdSetDeviceID = 0x31,
			cmdSetDeviceTimer = 0x32,
			cmdGetRecord = 0x33,
			cmdGetRecordCount = 0x35,
			cmdClearDeviceData = 0x36,
			cmdSetUser = 0x37,
			cmdSetTitle = 0x39,
			cmdSetSportInfo = 0x40,	//64
			cmdGetVersion = 0x41, 	//65
			cmdSetFont = 0x42,  	//66
			cmdSetResource = 0x44,	//68
			cmdSetCurrentUser = 0x50,
			cmdGetUserInfo = 0x52,
			cmdGetSpotInfo = 0x53,
			cmdSetCheckItemsTable = 0x60,
			cmdSetLogicOption = 0x61,
			cmdSetUnitTable = 0x62,
			cmdClearFingerPrint = 0x71,
			cmdGetFingermarkState = 0x72,
			cmdReadFingermarkInfo = 0x73,
			cmdWriteFingermarkInfo = 0x74,
			cmdGetRecordEx = 0x75,
			cmdWriteMachineInfo = 0x76,
			cmdWritePlantInfo = 0x77,
			cmdSetContactPhone = 0x80,
			cmdSetPresetMessage = 0x81,
			cmdSetCenterNumber = 0x83,

			cmdSetGPRS = 0x103,

			cmdGetTerminalID = 0x5030,
			cmdSetTerminalID = 0x5031,

			cmdSetTerminalTimer = 0x5032,
			cmdGetTerminalRecordCount = 0x3035,
			cmdClearTerminalData = 0x3036,

			cmdGetTerminalVersion = 0x3041,
			cmdGetTerminalData = 0x3033

		}

		/// <summary>
		/// Set by each command method and by ReSendLastCommand, and read by
		/// serialPort1_DataReceived, where cmdGetRecord also lengthens the wait before reading. It
		/// starts as cmdNone, for which a reply raises only OnDataReceived.
		/// </summary>
		private F1CMD CmdType = F1CMD.cmdNone;
		byte[] ReceivedData = new byte[4096];

		/// <summary>
		/// Disabling before setting the Interval restarts the count, so each call gives a full
		/// m_TimeOut from now and drops any earlier wait.
		/// </summary>
		private void BeginTimeOut()
		{
			this.timer1.Enabled = false;
			this.timer1.Interval = m_TimeOut;
			this.timer1.Enabled = true;
		}

		/// <summary>
		/// Same as BeginTimeOut() but with an explicit wait in ms, used where a command's first
		/// wait differs from TimeOut; resends go back to TimeOut.
		/// </summary>
		private void BeginTimeOut(int Interval)
		{
			this.timer1.Enabled = false;
			this.timer1.Interval = Interval;
			this.timer1.Enabled = true;
		}


		/// <summary>
		/// Each tick is a reply wait that ran out. While m_CurrentRetry is below RetryTimes it is
		/// raised and the last frame is sent again, which restarts timer1. Once it reaches
		/// RetryTimes the timer stops, OnTimeOut fires and the count resets. With RetryTimes 3 and
		/// TimeOut 1000, a silent device gets resends at 1, 2 and 3 s and OnTimeOut at 4 s.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			if (this.m_CurrentRetry >= this.m_RetryTimes)
			{
				this.timer1.Enabled = false;
				virOnTimeOut();
				m_CurrentRetry = 0;
				return;
			}
			else
			{
				this.m_CurrentRetry++;
				this.ReSendLastCommand();
			}
		}

		/// <summary>
		/// Polling path. Whatever is waiting is appended to recBuf at recIndex, and both port
		/// buffers are cleared on every tick. Once recBuf holds two 0x7F flags, byte 3 decides what
		/// happens.
		/// </summary>
		private void timer4_Tick(object sender, EventArgs e)
		{
			byte[] dat = new byte[1024];
			int t = 0;
			try
			{
				if (this.serialPort1.IsOpen == true)//测试点用
				{
					if (serialPort1.BytesToRead > 0)
						t = serialPort1.Read(dat, 0, 1024);
					serialPort1.DiscardInBuffer();
					serialPort1.DiscardOutBuffer();

					if (t > 0)
					{
						for (int k = 0; k < t; k ++)
							recBuf[recIndex ++] = dat[k];
					}

					if (this.IsPackage() == 2)
					{
						// The package is taken, so recBuf starts over. A nonzero byte 3 gets a
						// fixed 5-byte reply and raises no event. A zero byte 3 is handed to
						// serialPort1_DataReceived.
						byte result = recBuf[3];
						ZeroBuff();
						if (result != 0)
						{
							// The 5 bytes 7F 00 00 7F 7F go out raw, without CombineBytes,
							// checksum or escaping, and timer1 is left as it was.
							serialPort1.Write(new byte[] {0x7f, 0x00, 0x00, 0x7f, 0x7f}, 0, 5);
							return;
						}
						else
							serialPort1_DataReceived(null, null);
					}
				}
			}
			catch
			{
			}
		}
	}
}
