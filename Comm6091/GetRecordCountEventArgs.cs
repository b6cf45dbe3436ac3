/*
 * Carries a status code and a record count; the count is set inside the assembly after
 * construction and reads 0 until then.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 读取记录数事件
    /// </summary>
    public class GetRecordCountEventArgs : EventArgs
    {
        int m_Result;
        int m_RecordCount;
        public GetRecordCountEventArgs(int result)
        {
            m_Result = result;
        }

        public int Result { get { return m_Result; } }
        public int RecordCount
        {
            get { return m_RecordCount; }
            internal set { m_RecordCount = value; }
        }
    }
}
