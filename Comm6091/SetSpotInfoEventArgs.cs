/*
 * Carries the status code returned after spot information is set; Result gives it back unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置巡检点信息
    /// </summary>
    public class SetSpotInfoEventArgs : EventArgs
    {
        int m_Result;
        public SetSpotInfoEventArgs(int result)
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
