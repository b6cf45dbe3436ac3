/*
 * Carries the status code returned after the terminal clock is set; Result gives it back
 * unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置终端时钟事件
    /// </summary>
    public class SetTerminalTimerEventArgs : EventArgs
    {
        int m_Result;
        public SetTerminalTimerEventArgs(int result)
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
