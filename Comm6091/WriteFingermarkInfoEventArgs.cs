/*
 * Exposes a public result field that starts at -1; no constructor sets it.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 写入指纹信息到U盘EventArg类
    /// </summary>
    public class WriteFingermarkInfoEventArgs : EventArgs
    {
        public int m_Result = -1;
    }
}
