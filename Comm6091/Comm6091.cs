using System;
using System.IO.Ports;
namespace Comm6091
{
    /// <summary>
    /// Carries a result code and a device ID to event handlers; both values are set once by the
    /// constructor and exposed read-only.
    /// </summary>
    public class GetDeviceIDEventargs : EventArgs
    {
        private int m_Result;
        private int m_DeviceID;
        public GetDeviceIDEventargs(int result, int deviceID)
        {
            m_Result = result;
            m_DeviceID = deviceID;
        }



        public int Result
        {
            get { return m_Result; }
        }

        public int DeviceID
        {
            get { return m_DeviceID; }
        }
    }

    /// <summary>
    /// Has the same shape as GetDeviceIDEventargs: a result code and a device ID, fixed at
    /// construction.
    /// </summary>
    public class GetTerminalIDEventArgs : EventArgs
    {
        private int m_Result;
        private int m_DeviceID;
        public GetTerminalIDEventArgs(int result, int deviceID)
        {
            m_Result = result;
            m_DeviceID = deviceID;
        }
        public int Result
        {
            get { return m_Result; }
        }

        public int DeviceID
        {
            get { return m_DeviceID; }
        }
    }
    /// <summary>
    /// Decodes one fixed-layout patrol record of at least 174 bytes into card numbers, a timestamp
    /// and 15 item readings. All multi-byte fields are read big-endian.
    /// </summary>
    public class CPatrolData
    {
        private bool m_isFingerCheck;
        private uint m_PersonCard;
        private uint m_SpotCard;
        private DateTime m_PatrolTime;
        /// <summary>
        /// Stays 0 when decoding succeeds. It is -1 for null or short input and -2 when the date
        /// bytes form no valid date.
        /// </summary>
        private int m_Result;
        private int m_Agent;
        private string m_Description = "";

        /// <summary>
        /// Holds 15 slots because bytes 24 through 173 hold 150 bytes, read as ten bytes per item.
        /// </summary>
        private CItemData[] m_ItemData = new CItemData[15];

        public CPatrolData(byte[] Data)
        {
            int tempValue=0;
            // On this early return every ItemData slot stays null and the other fields keep their
            // defaults.
            if (Data == null||Data.Length<174)
            {
                m_Result=-1;
                m_Description="Data contains error";
                return;
            }
            tempValue = (Data[0] << 8) + Data[1];
            if(tempValue != 0)
            {
                m_isFingerCheck=true;
                // Keeps only bit 1 of the flag word, so isAgent reads 0 or 2, never 1. For
                // example, a flag of 0x0003 gives 2.
                m_Agent = tempValue & 0x02;
            }
            else 
            {
                m_isFingerCheck=false;
            }
            m_SpotCard = ((uint)Data[14] << 24) | ((uint)Data[15] << 16) | ((uint)Data[16] << 8) | (uint)Data[17];
            // A finger check carries a 16-bit person number in bytes 2–3. A card record carries a
            // 32-bit number in bytes 6–9.
            if(m_isFingerCheck)
            {
                m_PersonCard = ((uint)Data[2] << 8) | (uint)Data[3];
            }
            else
            {
                m_PersonCard = ((uint)Data[6] << 24) | ((uint)Data[7] << 16) | ((uint)Data[8] << 8) | (uint)Data[9];
            }

            int iYear = 0, iMonth = 0, iDay = 0, iHour = 0, iMinute = 0, iSecond = 0;
            int iYearTmp = 0, iMonthTmp = 0, iDayTmp = 0, iHourTmp = 0, iMinuteTmp = 0, iSecondTmp = 0;

            iYear = Data[18];
            // The year byte is an offset from 2000, so it covers 2000 to 2255.
            iYear += 2000;
            iYearTmp = iYear;
            iMonthTmp = Data[19];
            // An out-of-range month, day, hour, minute or second is replaced by a default without
            // changing Result. Only a combination such as day 31 in a 30-day month reaches the
            // catch below.
            if (iMonthTmp < 1 || iMonthTmp > 12)
            {
                iMonth = 1;
            }
            else
            {
                iMonth = iMonthTmp;
            }
            iDayTmp = Data[20];
            if (iDayTmp < 1 || iDayTmp > 31)
            {
                iDay = 1;
            }
            else
            {
                iDay = iDayTmp;
            }
            iHourTmp = Data[21];
            if (iHourTmp < 0 || iHourTmp > 23)
            {
                iHour = 0;
            }
            else
            {
                iHour = iHourTmp;
            }
            iMinuteTmp = Data[22];
            if (iMinuteTmp < 0 || iMinuteTmp > 59)
            {
                iMinute = 0;
            }
            else
            {
                iMinute = iMinuteTmp;
            }
            iSecondTmp = Data[23];
            if (iSecondTmp < 0 || iSecondTmp > 59)
            {
                iSecond = 0;
            }
            else
            {
                iSecond = iSecondTmp;
            }
            try
            {
                DateTime dt = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond);
                m_PatrolTime = dt;
            }
            catch(Exception)
            {
                // The current clock time stands in for the timestamp. The raw bytes are kept in
                // the description, and Result becomes -2.
                m_PatrolTime=DateTime.Now;
                m_Description="Patrol time is error, the origin date is:"+iYearTmp.ToString()+"-"+iMonthTmp.ToString()+"-"+iDayTmp.ToString()+" "+iHourTmp.ToString()+":"+iMinuteTmp.ToString()+":"+iSecondTmp.ToString();
                m_Result=-2;
            }

            int index = 24;
            int itemIndex = 0;
            double dblValue =0;
            bool isLogicItem = false;
            // Index runs 24, 34, …, 164, giving 15 passes. That matches the 15 array slots, and
            // the last read is byte 173.
            for(;index<174;index+=10)
            {
                m_ItemData[itemIndex] = new CItemData();
                tempValue = ((Data[index] << 8) + Data[index + 1]);
                // A nonzero first word marks a logic item, whose value is the single byte at
                // offset 4.
                if(tempValue>0)
                {
                    isLogicItem=true;
                }
                else
                {
                    isLogicItem=false;
                }
                m_ItemData[itemIndex].isLogicItem = isLogicItem;
                tempValue = (Data[index + 2] << 8) + Data[index + 3];
                m_ItemData[itemIndex].ItemNameIndex = tempValue;
                if(isLogicItem)
                {
                    m_ItemData[itemIndex].Value = Data[index + 4];
                }
                else
                {
                    // The analog value is a signed 32-bit integer part plus a 16-bit fraction in
                    // ten-thousandths. For example, 5 and 2500 give 5.25, and -3 and 2500 give
                    // -3.25.
                    tempValue = (Data[index + 4] << 24) | (Data[index + 5] << 16) | (Data[index + 6] << 8) | Data[index + 7];
                    dblValue = (Data[index + 8] << 8) | Data[index + 9];
                    dblValue = dblValue / 10000;
                    if (tempValue >= 0)
                    {
                        dblValue += tempValue;
                    }
                    else if(tempValue==Int32.MinValue)
                    {
                        dblValue = -dblValue;
                    }
                    else
                    {
                        dblValue = tempValue - dblValue;
                    }
                    m_ItemData[itemIndex].Value = dblValue;
                }
                itemIndex++;
            }
        }

        #region Properity
        /// <summary>
        /// Returns 0 whenever the record is not a finger check, because m_Agent is then never
        /// assigned.
        /// </summary>
        public int isAgent
        {
            get { return m_Agent; }
        }
        public int Result
        {
            get { return m_Result; }
        }
        public bool isFingerCheck
        {
            get { return m_isFingerCheck; }
        }

        public uint PersonCard
        {
            get { return m_PersonCard; }
        }
        public uint SpotCard
        {
            get { return m_SpotCard; }
        }
        public DateTime PatrolTime
        {
            get { return m_PatrolTime; }
        }
        public string Description
        {
            get { return m_Description; }
        }

        public CItemData[] ItemData
        {
            get
            {
                return m_ItemData;
            }
        }
        #endregion
        /// <summary>
        /// Renders a byte as two lowercase hex digits, padding with a leading zero; for example, 10
        /// becomes "0a".
        /// </summary>
        private string ByteToHex(byte bt)
        {
            string sHex = Convert.ToString(bt, 16);
            if (sHex.Length == 1)
            {
                sHex = "0" + sHex;
            }
            return sHex;
        }
    }
}
