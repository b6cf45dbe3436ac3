/*
 * Reports a fingerprint library status code and the list of used finger indices. SetFingerData,
 * called from inside the assembly, decodes a bitmap in which each set bit marks a used index.
 * Until it runs, FingerIndexList is null, and the parameterless constructor leaves Result at 0.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 获取指纹信息库状态EventArgs
    /// </summary>
    public class GetFingermarkLibStateEventArgs : EventArgs
    {
        public GetFingermarkLibStateEventArgs()
        {
        }
        /// <summary>
        /// 结果，为0表示成功
        /// </summary>
        /// <param name="result">结果，为0表示成功</param>
        public GetFingermarkLibStateEventArgs(Byte result)
        {
            m_Result = result;
        }
        int m_Result;
        int[] m_fList;
        /// <summary>
        /// 检索结果，如果失败为-1
        /// </summary>
        public int Result
        {
            get
            {
                return m_Result;
            }
        }
        /// <summary>
        /// 从指纹库状态数据中解析已使用的指纹序号
        /// </summary>
        /// <param name="FingerData">指纹库状态数据</param>
        internal void SetFingerData(Byte[] FingerData)
        {
            int FingerCount = 0;
            System.Collections.ArrayList usedIndexes = new System.Collections.ArrayList();
            int mask;
            // Data of 10 bytes or fewer yields an empty list.
            if (FingerData.Length > 10)
            {
                // The bitmap length in bytes 6-7 is capped by the number of bytes actually present
                // after offset 8.
                FingerCount = Math.Min(FingerData[6] << 8 | FingerData[7], FingerData.Length - 8);
                Byte stateByte = 0;
                for (int i = 0; i < FingerCount; i++)
                {
                    stateByte = FingerData[8 + i];
                    mask = 0x80;
                    if (stateByte > 0)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            if ((mask & stateByte) == mask)
                            {
                                // Within bitmap byte i, the high bit maps to index i*8+7 and the
                                // low bit to i*8; for example, a first byte of 0x81 adds 7 and
                                // then 0.
                                usedIndexes.Add((i + 1) * 8 - j - 1);
                            }
                            mask >>= 1;
                        }
                    }
                }
            }
            // Sorting is needed because each byte adds its indices from highest to lowest, so 0x81
            // ends up as [0, 7].
            usedIndexes.Sort();
            m_fList = (int[])usedIndexes.ToArray(typeof(System.Int32));
        }
        /// <summary>
        /// 指纹信息集合
        /// </summary>
        public int[] FingerIndexList
        {
            get
            {
                return m_fList;
            }
        }
    }
}
