/*
 * Stores a checkpoint item's numeric limits and logic options in two byte-level arrays.
 * DefaultValue, MinValue and MaxValue pass slot 0, 1 or 2 to GenValue and GetValue. Those methods
 * keep the signed whole part in bLimit[slot] and a four-decimal fraction as a big-endian 16-bit
 * pair in bOrder[slot*2] and bOrder[slot*2+1]. OptionIndex1 to OptionIndex5 and OptionCount read
 * and write bOrder[0] to bOrder[5] directly. The numeric fractions and the logic options therefore
 * share the same bytes, and the item type decides which reading applies.
 */
using System;

namespace Comm6091
{
    /// <summary>
    /// 巡检点项目
    /// </summary>
    public class CCheckItemInfo
    {
        /// <summary>
        /// Slot indices into bLimit and, doubled, into bOrder: the maximum uses bLimit[2] with
        /// bOrder[4] and bOrder[5], the minimum uses bLimit[1] with bOrder[2] and bOrder[3], and
        /// the default uses bLimit[0] with bOrder[0] and bOrder[1].
        /// </summary>
        private const int _MaxValue = 2;
        /// <summary>
        /// 巡检点最小允许值
        /// </summary>
        private const int _MinValue = 1;
        /// <summary>
        /// 巡检点默认值
        /// </summary>
        private const int _DefValue = 0;
        /// <summary>
        /// 巡检点数值精度：100d是百分制，1000d是千分制，10000d是万分制
        /// </summary>
        private const double _Digital = 10000D;
        /// <summary>
        /// 巡检点可选择项目
        /// </summary>
        public byte[] bOrder = new byte[6];
        /// <summary>
        /// 巡检点数值允许范围
        /// </summary>
        public UInt32[] bLimit = new UInt32[3];
        /// <summary>
        /// 巡检点类型：数值类型,逻辑类型
        /// </summary>
        public UInt16 isLogicType;
        public byte UnitIndex;

        /// <summary>
        /// 巡检点单位名称（如：气压，温度）
        /// </summary>
        public byte ItemNameIndex;
        /// <summary>
        /// 巡检点逻辑默认值
        /// </summary>
        public byte LogicDefaultValue;
        /// <summary>
        /// 巡检点数值类型的默认值
        /// </summary>
        public Double DefaultValue
        {
            get
            {
                return GetValue(_DefValue);
            }
            set
            {
                GenValue(_DefValue, value);
            }
        }
        /// <summary>
        /// 巡检点数值类型的最小可取值
        /// </summary>
        public Double MinValue
        {
            get
            {
                return GetValue(_MinValue);
            }
            set
            {
                GenValue(_MinValue, value);
            }
        }
        /// <summary>
        /// 巡检点数值类型的最大可取值
        /// </summary>
        public Double MaxValue
        {
            get
            {
                return GetValue(_MaxValue);
            }
            set
            {
                GenValue(_MaxValue, value);
            }
        }
        /// <summary>
        /// Clamps the value to ±99999999.9999, splits the magnitude into a whole part and a
        /// fraction scaled by _Digital, and writes both into the slot. For example, -12.5 gives
        /// whole part 12 and fraction 5000, stored as bLimit 0xFFFFFFF4 and bOrder bytes 0x13,
        /// 0x88.
        /// </summary>
        private void GenValue(int ValueType, Double Value)
        {
            int sign = 1;

            if (Value > 99999999.9999D)
            {
                Value = 99999999.9999D;
            }
            if (Value < -99999999.9999D)
            {
                Value = -99999999.9999D;
            }
            if (Value < 0)
            {
                sign = -1;
            }
            else
            {
                sign = 1;
            }
            Double absValue = Math.Abs(Value);
            UInt32 wholePart = (UInt32)absValue;
            // The cast truncates, so digits past the fourth decimal are dropped: 1.23456 gives
            // 12345.6 - 10000 = 2345.6, stored as 2345. The fraction stays within 0..9999, which
            // fits in Int16.
            Int16 fraction = (Int16)((absValue * _Digital) - (Math.Abs((long)wholePart) * _Digital));
            bLimit[ValueType] = wholePart;
            if (sign < 0)
            {
                if (wholePart == 0)
                {
                    // Two's complement has no -0, so a negative value with a zero whole part sets
                    // only the top bit: -0.25 stores 0x80000000 with fraction 2500 (bytes 0x09,
                    // 0xC4).
                    bLimit[ValueType] = bLimit[ValueType] | 0x80000000;
                }
                else
                {
                    // Stores the negated whole part, so reading bLimit as Int32 gives -12 for
                    // -12.5.
                    bLimit[ValueType] = (~(UInt32)absValue) + 1;
                }
            }
            // The high byte of the fraction goes to the even index and the low byte to the next
            // one.
            bOrder[ValueType << 1] = (byte)(fraction >> 8);

            bOrder[(ValueType << 1) + 1] = (byte)(fraction & 0xff);


        }
        /// <summary>
        /// Reverses GenValue: it reads bLimit as signed, rebuilds the fraction from the byte pair,
        /// gives the fraction the sign of the whole part and adds it. For 0xFFFFFFF4 with bytes
        /// 0x13, 0x88 this is -12 + (-5000 / 10000) = -12.5.
        /// </summary>
        private Double GetValue(int ValueType)
        {
            Int32 tmpLimit = (Int32)bLimit[ValueType];
            // Int32.MinValue marks a negative value with a zero whole part, so the whole part is
            // taken as 0. tmpLimit stays negative and still flips the fraction's sign, giving
            // -0.25 for 0x80000000 with fraction 2500.
            Double Value = (tmpLimit == Int32.MinValue) ? 0D : tmpLimit;
            Double fraction = (bOrder[ValueType << 1] << 8) + bOrder[(ValueType << 1) | 1];
            if (tmpLimit < 0)
            {
                fraction = -fraction;
            }
            Value += fraction / _Digital;
            return Value;

        }

        /// <summary>
        /// 巡检点逻辑类型的第一项值
        /// </summary>
        public byte OptionIndex1
        {
            get
            {
                return bOrder[0];
            }
            set
            {
                bOrder[0] = value;
            }
        }
        /// <summary>
        /// 巡检点逻辑类型的第二项值
        /// </summary>
        public byte OptionIndex2
        {
            get
            {
                return bOrder[1];
            }
            set
            {
                bOrder[1] = value;
            }
        }
        /// <summary>
        /// 巡检点逻辑类型的第三项值
        /// </summary>
        public byte OptionIndex3
        {
            get
            {
                return bOrder[2];
            }
            set
            {
                bOrder[2] = value;
            }
        }
        /// <summary>
        /// 巡检点逻辑类型的第四项值
        /// </summary>
        public byte OptionIndex4
        {
            get
            {
                return bOrder[3];
            }
            set
            {
                bOrder[3] = value;
            }
        }
        /// <summary>
        /// 巡检点逻辑类型的第五项值
        /// </summary>
        public byte OptionIndex5
        {
            get
            {
                return bOrder[4];
            }
            set
            {
                bOrder[4] = value;
            }
        }
        /// <summary>
        /// Tracked apart from bOrder and starts at 5; it is never recalculated from the option
        /// bytes.
        /// </summary>
        private int m_Count = 5;
        /// <summary>
        /// 逻辑取值的个数
        /// </summary>
        public int OptionCount
        {
            get
            {
                return m_Count;
            }
            set
            {
                // Values above 5 are ignored and nothing changes; a negative value fails with an
                // index error on bOrder.
                if (value > 5)
                {
                    return;
                }
                // Marks the end of the list with 255 at position value and zeroes the positions
                // after it up to bOrder[4]. For value 3 this gives bOrder[3] = 255 and bOrder[4] =
                // 0. With value 5 the marker lands in bOrder[5], the low fraction byte of
                // MaxValue.
                bOrder[value] = 255;
                for (int i = value + 1; i < 5; i++)
                {
                    bOrder[i] = 0;
                }
                m_Count = value;
            }
        }
    }
}
