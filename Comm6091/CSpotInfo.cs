using System;

namespace Comm6091
{
    /// <summary>
    /// 巡检点信息
    /// </summary>
    public class CSpotInfo
    {
        /// <summary>
        /// 巡检点名称
        /// </summary>
        public String SpotName = "";
        /// <summary>
        /// 是否启用指纹验证
        /// </summary>
        public UInt16 isFingerCheck;
        /// <summary>
        /// 巡检点卡号
        /// </summary>
        public String CardNumber = "";
        /// <summary>
        /// 巡检点项目
        /// </summary>
        public CCheckItemInfo[] Items = new CCheckItemInfo[15];
        /// <summary>
        /// 巡检点项目个数
        /// </summary>
        public UInt16 TotalItem;
        /// <summary>
        /// Items always has 15 slots, all null until filled. TotalItem is set separately and says
        /// how many slots hold items.
        /// </summary>
        public CSpotInfo()
        {
        }
    }
}
