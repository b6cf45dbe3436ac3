/*
 * Carries the status code returned after the check item name table is set; Result gives it back
 * unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置巡检内容名称事件
    /// </summary>
    public class SetCheckItemTableEventArgs : EventArgs
    {
        int m_Result;
        public SetCheckItemTableEventArgs(int result)
        {
            m_Result = result;
        }
        public int Result
        {
            get
            {
                return m_Result;
            }
        }
    }
}
