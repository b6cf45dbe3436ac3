/*
 * Passes a terminal's status code, major and minor version and device type to event handlers. All
 * four come in through the constructor and cannot change afterwards.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 获取终端版本号事件
    /// </summary>
    public class GetTerminalVersionEventArgs : EventArgs
    {
        int m_Major;
        int m_Minor;
        int m_Type;
        int m_Result;
        /// <summary>
        /// Arguments are stored as given, with the status first and the version parts after it.
        /// </summary>
        public GetTerminalVersionEventArgs(int result, int Major, int Minor, int Type)
        {
            m_Major = Major;
            m_Minor = Minor;
            m_Type = Type;
            m_Result = result;
        }
        public int MajorVer
        {
            get
            {
                return m_Major;
            }
        }
        public int MinorVer
        {
            get
            {
                return m_Minor;
            }
        }
        public int DeviceType
        {
            get
            {
                return m_Type;
            }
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
