/*
 * Carries the status code returned after the font library is written; the parameterless
 * constructor sets it to 0.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 写入字库事件
    /// </summary>
    public class WriteFontEventArgs : EventArgs
    {
        int m_Result;

        public WriteFontEventArgs()
        {
            m_Result = 0;
        }
        public WriteFontEventArgs(int Result)
        {
            m_Result = Result;
        }

        public int Result
        {
            get { return m_Result; }
        }
    }
}
