/*
 * Carries the status code returned after user information is set; Result gives it back unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置巡检人事件
    /// </summary>
    public class SetUserInfoEventArgs : EventArgs
    {
        int m_Result;
        public SetUserInfoEventArgs(int result)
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
