/*
 * Cuts the payload out of a reply frame for user information: bytes 4-5 give its length, it starts
 * at offset 6, and the frame must hold that length plus 7 bytes.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 获取巡检人事件
    /// </summary>
    public class GetUserInfoEventArgs : EventArgs
    {
        int m_Result;
        Byte[] dat = new byte[1024];
        public GetUserInfoEventArgs(int result, Byte[] data)
        {
            m_Result = result;
            // Frames of 7 bytes or fewer, or frames shorter than the stated length plus 7, turn a
            // success status into -1 and leave ReceiveData as a 1024-byte zero buffer.
            if (data.Length > 7)
            {
                int byteCount = (data[4] << 8) + data[5];
                if (data.Length < byteCount + 7)
                {
                    if (m_Result == 0)
                        m_Result = -1;
                    return;
                }
                dat = new byte[byteCount];
                Array.Copy(data, 6, dat, 0, byteCount);
            }
            else
            {
                if (m_Result == 0)
                    m_Result = -1;
            }
        }
        public int Result
        {
            get
            {
                return m_Result;
            }
        }
        public Byte[] ReceiveData
        {
            get
            {
                return dat;
            }
        }
    }
}
