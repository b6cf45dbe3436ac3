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
            System.Collections.ArrayList tmpRecyle = new System.Collections.ArrayList();
            int offset = 1;
            if (FingerData.Length > 10)
            {
                FingerCount = Math.Min(FingerData[6] << 8 | FingerData[7], FingerData.Length - 8);
                Byte gTmpByte = 0;
                for (int i = 0; i < FingerCount; i++)
                {
                    gTmpByte = FingerData[8 + i];
                    offset = 0x80;
                    if (gTmpByte > 0)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            if ((offset & gTmpByte) == offset)
                            {
                                tmpRecyle.Add((i + 1) * 8 - j - 1);
                            }
                            offset >>= 1;
                        }
                    }
                }
            }
            tmpRecyle.Sort();
            m_fList = (int[])tmpRecyle.ToArray(typeof(System.Int32));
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
