/*
 * Carries the status of clearing the fingerprint library. The field starts at -1, but the only
 * constructor replaces it with the given code.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 清除指纹库事件
    /// </summary>
    public class ClearFingerPrintEventArgs : EventArgs
    {
        int m_Result = -1;
        public ClearFingerPrintEventArgs(int result)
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
