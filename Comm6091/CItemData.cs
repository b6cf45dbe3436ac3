/*
 * Holds one decoded item of a patrol record: whether it is a logic item, its name index and its
 * value. The setters are internal, so outside code only reads entries that CPatrolDataEx fills.
 */
namespace Comm6091
{
    /// <summary>
    /// 巡检数据
    /// </summary> 
    public class CItemData
    {
        bool m_isLogicType;
        int m_ItemIndex;
        /// <summary>
        /// For logic items this holds the raw option byte; for numeric items it holds the signed
        /// decoded number with up to four decimals.
        /// </summary>
        double m_Value;
        /// <summary>
        /// 是否为逻辑类型
        /// </summary>
        public bool isLogicItem
        {
            get { return m_isLogicType; }
            internal set { m_isLogicType = value; }
        }
        /// <summary>
        /// 名称
        /// </summary>
        public int ItemNameIndex
        {
            get
            {
                return m_ItemIndex;
            }
            internal set { m_ItemIndex = value; }
        }
        /// <summary>
        /// 数值
        /// </summary>
        public double Value
        {
            get { return m_Value; }
            internal set { m_Value = value; }
        }
    }
}
