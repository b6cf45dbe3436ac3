/*
 * Carries the status of writing one device's information. The field starts at -1, but the only
 * constructor replaces it with the given code.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 写一个设备信息到U盘事件
    /// </summary>
    public class WriteMachineInfoEventArgs : EventArgs
    {
        int m_Result = -1;
        public WriteMachineInfoEventArgs(int result)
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
