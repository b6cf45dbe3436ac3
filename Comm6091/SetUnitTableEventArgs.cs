/*
 * Carries the status code returned after the numeric unit name table is set; Result gives it back
 * unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置数值型量单位名称事件
    /// </summary>
    public class SetUnitTableEventArgs : EventArgs
    {
        int m_Result;
        public SetUnitTableEventArgs(int result)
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
