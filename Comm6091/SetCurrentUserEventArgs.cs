/*
 * Carries the status code returned after the current user is set; the parameterless constructor
 * leaves it at 0.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 设置当前巡检人事件
    /// </summary>
    public class SetCurrentUserEventArgs : EventArgs
    {
        int m_Result;
        public SetCurrentUserEventArgs()
        {
        }
        public SetCurrentUserEventArgs(int result)
        {
            m_Result = result;
        }
        public int Result
        {
            get { return m_Result; }
        }
    }
}
