/*
 * Holds a patrol person's name, card ID and up to three finger indices, where 65535 marks an empty
 * finger slot. SetFingerCheck stores the indices and blanks the slots beyond Count; GetFingerCheck
 * reads them back by 1-based position.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 巡检人信息
    /// </summary> 
    public class CPatrolManInfo
    {
        private String m_Name = "";
        private String m_CardID = "";
        private UInt16 FingerIndex1 = 65535;
        private UInt16 FingerIndex2 = 65535;
        private UInt16 FingerIndex3 = 65535;
        public Int16 style;
        /// <summary>
        /// 巡检人信息
        /// </summary>
        public CPatrolManInfo()
        {
        }
        /// <summary>
        /// 巡检人姓名
        /// </summary>
        public CPatrolManInfo(String PersonName, String PersonCardID)
        {
            m_Name = PersonName;
            m_CardID = PersonCardID;
        }
        /// <summary>
        /// 巡检人姓名
        /// </summary>
        public String PatrolManName
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
        /// <summary>
        /// 巡检人预设卡号
        /// </summary>
        public String CardID
        {
            get
            {
                return m_CardID;
            }
            set
            {
                m_CardID = value;
            }
        }
        public void SetFingerCheck(int Count, UInt16 Finger1, UInt16 Finger2, UInt16 Finger3)
        {
            FingerIndex1 = Finger1;
            FingerIndex2 = Finger2;
            FingerIndex3 = Finger3;
            // Example: Count 2 keeps Finger1 and Finger2 and sets slot 3 to 65535; Count 1 keeps
            // only Finger1; Count 0 blanks all three. A Count of 3 or more keeps all three. A
            // negative Count blanks slots 2 and 3 but keeps Finger1, since only 0 clears the first
            // slot.
            if (Count < 3)
            {
                FingerIndex3 = 65535;
            }
            if (Count < 2)
            {
                FingerIndex2 = 65535;
                FingerIndex3 = 65535;
            }
            if (Count == 0)
            {
                FingerIndex1 = 65535;
                FingerIndex2 = 65535;
                FingerIndex3 = 65535;
            }
        }
        public UInt16 GetFingerCheck(int Index)
        {
            // An Index outside 1-3 returns 0, which is not the same as the 65535 empty marker.
            UInt16 ret = 0;
            switch (Index)
            {
                case 1: ret = FingerIndex1; break;
                case 2: ret = FingerIndex2; break;
                case 3: ret = FingerIndex3; break;
            }
            return ret;
        }
    }
}
