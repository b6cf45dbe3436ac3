/*
 * Carries the status code returned when device data is cleared; Result gives back the constructor
 * value unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 清空设备数据事件
    /// </summary>
    public class ClearDataEventArgs : EventArgs
    {
        int m_Result;
        public ClearDataEventArgs(int result)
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
