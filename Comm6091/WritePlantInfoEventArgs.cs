/*
 * Carries the status of writing device information. The field starts at -1, but the only
 * constructor replaces it with the given code.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 写入设备信息事件
    /// </summary>
    public class WritePlantInfoEventArgs : EventArgs
    {
        int m_Result = -1;
        public WritePlantInfoEventArgs(int result)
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
