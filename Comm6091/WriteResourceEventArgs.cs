/*
 * Carries the status code returned after resources are written; Result gives it back unchanged.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 写入资源事件
    /// </summary>
    public class WriteResourceEventArgs : EventArgs
    {
        int m_Result;
        public WriteResourceEventArgs(int result)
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
