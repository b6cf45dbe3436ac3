/*
 * Carries the status code returned after the device number is set; Result gives it back unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置设备号事件
    /// </summary>
    public class SetDeviceIDEventArgs : EventArgs
    {
        int m_Result;
        public SetDeviceIDEventArgs(int result)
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
