/*
 * Data holders for one decoded patrol record and its check items. Listen.GenPatrolData fills them,
 * and SaveF1PatrolRecord writes them to the database.
 */
using System;
using System.Collections.Generic;

namespace WebPatrolServer8
{

    public class CPatrolData
    {
        /// <summary>
        /// Set when the record's first word is nonzero, in which case m_PersonCard comes from a
        /// 16-bit ID.
        /// </summary>
        public bool m_isFingerCheck = false;
        public DateTime m_PatrolTime;    //DateTime
        // <-1/Data contains error>      后面的错误返回
        // <-2/datetime is error>   
        public int m_Result;        //<OK/Error>
        public string m_PersonCard = "";
        public string m_SpotCard = "";
        /// <summary>
        /// Keeps only bit 1 of that first word, so it is 0 or 2.
        /// </summary>
        public int m_Agent;
        public List<CItemData> m_ItemData = new List<CItemData>();
        public string m_Description = "";
    }

    public class CItemData
    {
        #region 私有

        private Boolean m_isLogicType;
        private int m_ItemIndex;
        private double m_Value;

        #endregion

        #region 公有
        /// <summary>
        /// The setters are internal, so these values can only be set from within this assembly.
        /// </summary>
        public Boolean isLogicItem
        {
            get
            {
                return m_isLogicType;
            }
            internal set
            {
                m_isLogicType = value;
            }
        }
        public int ItemNameIndex
        {
            get
            {
                return m_ItemIndex;
            }
            internal set
            {
                m_ItemIndex = value;
            }
        }

        public double Value
        {
            get
            {
                return m_Value;
            }
            internal set
            {
                m_Value = value;
            }
        }

        public string OptionValue;
        #endregion
    }
}
