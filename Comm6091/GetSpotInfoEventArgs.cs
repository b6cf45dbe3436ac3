/*
 * Carries a status code and spot details; SpotInfo starts as an empty CSpotInfo and is replaced
 * inside the assembly once the details are decoded.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 读取巡检点信息事件
    /// </summary>
    public class GetSpotInfoEventArgs : EventArgs
    {
        int m_Result;
        CSpotInfo m_SpotInfo = new CSpotInfo();
        public GetSpotInfoEventArgs(int result)
        {
            m_Result = result;
        }
        public int Result
        {
            get { return m_Result; }
        }
        public CSpotInfo SpotInfo
        {
            get { return m_SpotInfo; }
            internal set { m_SpotInfo = value; }
        }
    }
}
