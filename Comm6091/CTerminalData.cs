/*
 * Defines a terminal record entry and the event arguments for terminal traffic.
 * GetTerminalDataEventArgs decodes a whole reply frame: byte 3 is the status, bytes 4-5 are the
 * payload length, and the payload starts at offset 6. The payload is split into 10-byte entries,
 * each with a 16-bit probe ID, a 4-byte card number shown as hex and a 32-bit count of seconds
 * after the start of 2000.
 */
using System;
using System.Collections.Generic;

namespace Comm6091
{
    /// <summary>
    /// 终端数据项
    /// </summary>
    public class CTerminalDataItem
    {
        /// <summary>
        /// 终端设备号
        /// </summary>
        public int ProbeID;
        /// <summary>
        /// 巡检人卡号
        /// </summary>
        public string CardID;
        /// <summary>
        /// 日期时间
        /// </summary>
        public DateTime CheckTime;
    }
    /// <summary>
    /// 接收数据后的EventArgs
    /// </summary>
    public class TerminalDataReceiveEventArgs : EventArgs
    {
        public byte[] data;
        public TerminalDataReceiveEventArgs(byte[] dt)
        {
            data = dt;
        }
    }
    /// <summary>
    /// 接收数据后的EventArgs
    /// </summary>
    public class GetTerminalDataEventArgs : EventArgs
    {
        int m_Result;
        public byte[] debugData;
        public List<CTerminalDataItem> Items = new List<CTerminalDataItem>();
        public GetTerminalDataEventArgs(int result, byte[] Data)
        {

        }
        public GetTerminalDataEventArgs(byte[] Data)
        {
            // Frames under 6 bytes set -1 and leave Items empty and debugData null.
            if (Data.Length < 6)
            {
                m_Result = -1;
                return;
            }
            m_Result = Data[3];
            int FixedLen = 10;
            int byteCount = Data[4] << 8 | Data[5];
            // The frame must hold 6 header bytes, the payload and 3 more bytes. If it is shorter,
            // a success status becomes -1 while a nonzero status is kept, and no entries are read.
            if (Data.Length < byteCount + 9)
            {
                if (m_Result == 0)
                    m_Result = -1;
                return;
            }
            // Integer division drops a trailing partial entry; for example, a payload length of 25
            // yields 2 entries.
            int ItemCount = byteCount / FixedLen;
            //Read Data
            int i = 6;
            debugData = new byte[byteCount + 9];
            Array.Copy(Data, 0, debugData, 0, byteCount + 9);
            UInt32 sec = 0;
            CTerminalDataItem itm;
            Byte[] tmpCard = new byte[4];
            // Entries are decoded only when the device reported status 0.
            if (m_Result == 0 && ItemCount > 0)
                for (int j = 0; j < ItemCount; j++)
                {
                    itm = new CTerminalDataItem();
                    itm.ProbeID = Data[i + j * FixedLen] << 8 | Data[i + j * FixedLen + 1];
                    Array.Copy(Data, i + j * FixedLen + 2, tmpCard, 0, 4);
                    // Card bytes become uppercase hex without separators; for example, 00 12 AB CD
                    // gives "0012ABCD".
                    itm.CardID = BitConverter.ToString(tmpCard).Replace("-", "");
                    sec = (UInt32)Data[i + j * FixedLen + 6] << 24 | (UInt32)Data[i + j * FixedLen + 7] << 16 | (UInt32)Data[i + j * FixedLen + 8] << 8 | (UInt32)Data[i + j * FixedLen + 9];
                    itm.CheckTime = new DateTime(2000, 1, 1, 0, 0, 0).AddSeconds(sec);
                    Items.Add(itm);
                }
        }
    }
}
