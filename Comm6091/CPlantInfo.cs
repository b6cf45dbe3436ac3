using System;
using System.Collections.Generic;

namespace Comm6091
{
    /// <summary>
    /// 设备信息类
    /// </summary>
    public class CPlantInfo
    {
        /// <summary>
        /// 需要手指验证标志
        /// </summary>
        public UInt16 NeedForFinger;
        /// <summary>
        /// 预设卡号
        /// </summary>
        public String CardID;
        /// <summary>
        /// 设备名
        /// </summary>
        public String PlantName;
        /// <summary>
        /// 设备号列表
        /// </summary>
        public List<UInt16> DeviceList = new List<UInt16>();
        /// <summary>
        /// The field initializer already creates the list, so a new instance always starts with an
        /// empty device list, never null.
        /// </summary>
        public CPlantInfo()
        {
            DeviceList = new List<UInt16>();
        }
    }
}
