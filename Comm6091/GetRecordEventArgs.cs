/*
 * Cuts the payload out of a reply frame and decodes it as a CPatrolData. Bytes 4-5 give the
 * payload length, the payload starts at offset 6, and the frame must hold at least that length
 * plus 7 bytes. When the frame is too short, a success status becomes -1, PatrolData stays null
 * and ReceiveData stays a 1024-byte zero buffer.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 读取巡检记录事件
    /// </summary>
    public class GetRecordEventArgs : EventArgs
    {
        int m_Result;
        CPatrolData m_PatrolData;
        Byte[] dat = new byte[1024];
        public GetRecordEventArgs(int result, Byte[] data)
        {
            m_Result = result;
            if (data.Length > 7)
            {
                // Example: bytes 4-5 of 0x00, 0xAE mean 174 payload bytes, so the frame needs at
                // least 181 bytes.
                int byteCount = (data[4] << 8) + data[5];
                if (data.Length < byteCount + 7)
                {
                    if (m_Result == 0)
                        m_Result = -1;
                    return;
                }
                dat = new byte[byteCount];
                Array.Copy(data, 6, dat, 0, byteCount);
                m_PatrolData = new CPatrolData(dat);
            }
            else
            {
                if (m_Result == 0)
                    m_Result = -1;
            }
        }
        /// <summary>
        /// Used when there is no frame; only the status is stored.
        /// </summary>
        public GetRecordEventArgs(int result)
        {
            m_Result = result;
        }

        public int Result { get { return m_Result; } }
        public Byte[] ReceiveData { get { return dat; } }
        public CPatrolData PatrolData { get { return m_PatrolData; } }
    }
}
