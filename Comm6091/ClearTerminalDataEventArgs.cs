/*
 * Carries the status code returned when terminal data is cleared; Result gives back the
 * constructor value unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 清空终端数据事件
    /// </summary>
    public class ClearTerminalDataEventArgs : EventArgs
    {
        int m_Result;
        public ClearTerminalDataEventArgs(int result)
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
