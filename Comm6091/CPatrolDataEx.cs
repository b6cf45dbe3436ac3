/*
 * Decodes one fixed-size patrol record into header fields and item entries. The constructor checks
 * for at least 174 bytes and reads the finger flag, device index, spot card and person card. It
 * then builds the patrol time from six bytes, clamping out-of-range parts, and decodes fifteen
 * 10-byte item blocks starting at offset 24. Result stays 0 on success and is -1 when the data is
 * too short, in which case nothing else is read. It is -2 when the date is invalid, and the items
 * are still decoded in that case. All public members are read-only.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 巡检数据
    /// </summary> 
    public class CPatrolDataEx
    {
        bool m_isFingerCheck;
        uint m_PersonCard;
        uint m_SpotCard;
        DateTime m_PatrolTime;
        int m_Result;
        string m_Description = "";
        int m_Agent;
        int m_DeviceIndex;
        /// <summary>
        /// Always has fifteen slots; they stay null when the length check fails.
        /// </summary>
        CItemData[] m_ItemData = new CItemData[15];
        /// <summary>
        /// 巡检数据
        /// </summary>
        public CPatrolDataEx(Byte[] Data)
        {
            int tmp = 0;
            // 174 bytes is 24 header bytes plus 15 items of 10 bytes; any bytes past 174 are
            // ignored.
            if (Data == null || Data.Length < 174)
            {
                m_Result = -1;
                m_Description = "Data contains error";
                return;
            }
            // Any nonzero value in bytes 0-1 marks a finger-checked record.
            tmp = (Data[0] << 8) + Data[1];
            if (tmp != 0)
            {
                m_isFingerCheck = true;
                // Only bit 1 is kept, so isAgent is 0 or 2, never 1, and it stays 0 for card
                // records.
                m_Agent = tmp & 0x2;
            }
            else
            {
                m_isFingerCheck = false;
            }
            m_DeviceIndex = Data[10] << 8 | Data[11];
            m_SpotCard = (uint)Data[14] << 24 | (uint)Data[15] << 16 | (uint)Data[16] << 8 | (uint)Data[17];
            // Finger records carry a 16-bit person number in bytes 2-3; card records carry a
            // 32-bit big-endian card number in bytes 6-9.
            if (m_isFingerCheck)
            {
                m_PersonCard = (uint)Data[2] << 8 | (uint)Data[3];
            }
            else
            {
                m_PersonCard = (uint)Data[6] << 24 | (uint)Data[7] << 16 | (uint)Data[8] << 8 | (uint)Data[9];
            }
            int iYear = 0;
            int iMonth = 0;
            int iDay = 0;
            int iHour = 0;
            int iMinute = 0;
            int iSecond = 0;
            int tmpYear = 0;
            int tmpMonth = 0;
            int tmpDay = 0;
            int tmpHour = 0;
            int tmpMinute = 0;
            int tmpSecond = 0;
            iYear = Data[18];
            // The year byte is an offset from 2000, so 0-255 maps to 2000-2255.
            iYear += 2000;
            tmpYear = iYear;
            tmpMonth = Data[19];
            // A byte is never negative, so only values above 12 fall back to 1. A month or day of
            // 0 passes through and makes the DateTime constructor throw, as does a day past the
            // month's length, such as 31 in a 30-day month.
            if (tmpMonth < 0 || tmpMonth > 12)
            {
                iMonth = 1;
            }
            else
            {
                iMonth = tmpMonth;
            }
            tmpDay = Data[20];
            if (tmpDay < 0 || tmpDay > 31)
            {
                iDay = 1;
            }
            else
            {
                iDay = tmpDay;
            }
            tmpHour = Data[21];
            if (tmpHour < 0 || tmpHour > 23)
            {
                iHour = 0;
            }
            else
            {
                iHour = tmpHour;
            }
            tmpMinute = Data[22];
            if (tmpMinute < 0 || tmpMinute > 59)
            {
                iMinute = 0;
            }
            else
            {
                iMinute = tmpMinute;
            }
            tmpSecond = Data[23];
            if (tmpSecond < 0 || tmpSecond > 59)
            {
                iSecond = 0;
            }
            else
            {
                iSecond = tmpSecond;
            }
            try
            {
                DateTime tmpTime = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond);
                m_PatrolTime = tmpTime;
            }
            catch (Exception)
            {
                // The patrol time falls back to the local current time, and Description keeps the
                // raw date parts so callers can see the rejected values.
                m_PatrolTime = DateTime.Now;
                m_Description = "Patrol time is error, the origin date is:" + tmpYear + "-" + tmpMonth + "-" + tmpDay + " " + tmpHour + ":" + tmpMinute + ":" + tmpSecond;
                m_Result = -2;
            }
            int idx = 24;
            int j = 0;
            double tmpResult = 0;
            bool isLogicType = false;

            // Each pass decodes one 10-byte block; (174 - 24) / 10 = 15 passes, matching the
            // fifteen slots.
            while (idx < 174)
            {
                m_ItemData[j] = new CItemData();
                // A nonzero first word in the block marks a logic item.
                tmp = (Data[idx] << 8) + Data[idx + 1];
                if (tmp > 0)
                {
                    isLogicType = true;
                }
                else
                {
                    isLogicType = false;
                }
                m_ItemData[j].isLogicItem = isLogicType;
                tmp = (Data[idx + 2] << 8) + Data[idx + 3];
                m_ItemData[j].ItemNameIndex = tmp;
                if (isLogicType)
                {
                    // Logic items use only byte +4 as the option value; bytes +5 to +9 are not
                    // read.
                    m_ItemData[j].Value = Data[idx + 4];
                }
                else
                {
                    // Numeric items use the same layout as CCheckItemInfo.GenValue. The whole part
                    // is big-endian in bytes +4..+7 and reads as signed because the top byte is
                    // shifted into the sign bit. The fraction is in bytes +8..+9, scaled by 10000.
                    tmp = (Data[idx + 4] << 24) + (Data[idx + 5] << 16) + (Data[idx + 6] << 8) + Data[idx + 7];
                    tmpResult = (Data[idx + 8] << 8) + Data[idx + 9];
                    tmpResult = tmpResult / 10000;
                    // Example: whole part 0xFFFFFFF4 (-12) with fraction 5000 gives -12 - 0.5 =
                    // -12.5. Whole part 0x80000000 with fraction 2500 is the negative marker for a
                    // zero whole part and gives -0.25.
                    if (tmp >= 0)
                    {
                        tmpResult += tmp;
                    }
                    else if (tmp == Int32.MinValue)
                    {
                        tmpResult = -tmpResult;
                    }
                    else
                    {
                        tmpResult = tmp - tmpResult;
                    }
                    m_ItemData[j].Value = tmpResult;
                }
                j++;
                idx += 10;
            }
        }
        public int DeviceIndex
        {
            get { return m_DeviceIndex; }
        }
        public int isAgent
        {
            get
            {
                return m_Agent;
            }
        }
        /// <summary>
        /// Formats a byte as two lowercase hex digits, padding with a leading zero; for example,
        /// 0x0A gives "0a".
        /// </summary>
        private string ByteToHex(Byte bt)
        {
            string s = Convert.ToString(bt, 16);
            if (s.Length == 1)
            {
                s = "0" + s;
            }
            return s;
        }
        /// <summary>
        /// 返回：0：正确，其它，出错
        /// </summary>
        public int Result
        {
            get { return m_Result; }
        }
        /// <summary>
        /// 是否指纹验证
        /// </summary>
        public bool isFingerCheck
        {
            get { return m_isFingerCheck; }
        }
        /// <summary>
        /// 巡检人
        /// </summary>
        public uint PersonCard
        {
            get { return m_PersonCard; }
        }
        /// <summary>
        /// 巡检点
        /// </summary>
        public uint SpotCard
        {
            get { return m_SpotCard; }
        }
        /// <summary>
        /// 巡检时间
        /// </summary>
        public DateTime PatrolTime
        {
            get { return m_PatrolTime; }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string Description
        {
            get { return m_Description; }
        }
        /// <summary>
        /// 巡检详细信息
        /// </summary>
        public CItemData[] ItemData
        {
            get { return m_ItemData; }
        }
    }
}
