/*
 * Wraps received bytes; Data returns the same array reference that was handed to the constructor.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 接收数据后的EventArgs
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        private byte[] dt;
        public DataReceivedEventArgs(byte[] dat)
        {
            dt = dat;
        }
        public byte[] Data
        {
            get { return dt; }
        }
    }
}
