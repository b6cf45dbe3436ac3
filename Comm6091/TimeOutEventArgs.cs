/*
 * Carries a timeout value, 3000 by default, which only code inside the assembly can change.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 通讯超时事件
    /// </summary>
    public class TimeOutEventArgs : EventArgs
    {
        private int m_TimeOut = 3000;
        public int TimeOut
        {
            get { return m_TimeOut; }
            internal set { m_TimeOut = value; }
        }
    }
}
