/*
 * Cuts fingerprint data out of a reply frame: byte 3 is the status, bytes 4-5 are the data length,
 * and the data starts at offset 6.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 读出指纹EventArg
    /// </summary>
    public class ReadFingermarkInfoEventArgs : EventArgs
    {
        byte[] Data;
        int m_Result = -1;
        public ReadFingermarkInfoEventArgs()
        {

        }
        /// <summary>
        /// 读出指纹EventArg
        /// </summary>
        public ReadFingermarkInfoEventArgs(int result)
        {
            m_Result = result;
        }

        public ReadFingermarkInfoEventArgs(Byte[] dat)
        {
            // Frames under 6 bytes keep Result at -1 and FingerData null.
            if (dat.Length < 6)
            {
                return;
            }
            m_Result = dat[3];
            int byteCount = dat[4] << 8 | dat[5];
            // Only the length plus 6 bytes are needed here. A short frame turns a success status
            // into -1, keeps a nonzero one, and leaves FingerData null.
            if (dat.Length < byteCount + 6)
            {
                if (m_Result == 0)
                    m_Result = -1;
                return;
            }
            Data = new byte[byteCount];
            Array.Copy(dat, 6, Data, 0, byteCount);
        }
        /// <summary>
        /// 结果，为0表示成功
        /// </summary>
        public int Result
        {
            get
            {
                return m_Result;
            }
        }
        /// <summary>
        /// 指纹信息，失败时值为空
        /// </summary>
        public Byte[] FingerData
        {
            get
            {
                return Data;
            }
        }
    }
}
