/*
 * Carries the outcome of an open request as a boolean success flag, a numeric code and a message,
 * all stored as given. Unlike the other event arguments here, the result is a bool rather than an
 * integer status.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 打开钱表事件
    /// </summary>
    public class OpenMeterEventArgs : EventArgs
    {
        private bool m_Result;
        private int m_Code;
        private String m_Msg = "";
        /// <summary>
        /// The constructor takes the code before the message and stores both unchanged.
        /// </summary>
        public OpenMeterEventArgs(bool result, int code, String message)
        {
            m_Result = result;
            m_Msg = message;
            m_Code = code;
        }
        /// <summary>
        /// 结果，成功时为true，失败时为false
        /// </summary>
        public bool Result
        {
            get
            {
                return m_Result;
            }
        }
        /// <summary>
        /// 错误代码，成功时为-1
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return m_Code;
            }
        }
        /// <summary>
        /// 错误原因，1－MOEXE文件可能丢失，2－壳程序已启动，3－未有系统资源或发生冲突
        /// </summary>
        public String ErrorMessage
        {
            get
            {
                return m_Msg;
            }
        }
    }
}
