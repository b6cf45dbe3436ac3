/*
 * Carries the status code returned after the device clock is set; Result gives it back unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置设备时钟事件
    /// </summary>
    public class SetDeviceTimerEventArgs : EventArgs
    {
        int m_Result;
        public SetDeviceTimerEventArgs(int result)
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
