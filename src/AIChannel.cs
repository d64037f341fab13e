/*
 * Holds the settings of one analog input channel: its number, input range, coupling and whether
 * IEPE power is on. Only the constructor can set ChannelID; the other settings can still be
 * changed afterwards.
 */
using System;

namespace FENLERIO
{
    public sealed class AIChannel
    {
        /// <summary>
        /// 通道号
        /// </summary>
        public int ChannelID { get; private set; }
        /// <summary>
        /// 量程下限
        /// </summary>
        public double RangeLow { get; set; }
        /// <summary>
        /// 量程上限
        /// </summary>
        public double RangeHigh { get; set; }
        /// <summary>
        /// 
        /// 耦合方式
        /// </summary>
        public Coupling Coupling { get; set; }
        /// <summary>
        /// 
        /// 是否启用IEPE供电
        /// </summary>
        public Boolean EnableIEPE { get; set; }

       
        /// <summary>
        /// Stores each argument as given; a channel built with three arguments gets DC coupling and
        /// IEPE off.
        /// </summary>
        public AIChannel(int channelId, double rangeLow, double rangeHigh, Coupling couplingCfg = Coupling.DC, Boolean enableIEPE = false)
        {
            ChannelID = channelId;
            RangeLow = rangeLow;
            RangeHigh = rangeHigh;
            Coupling = couplingCfg;
            EnableIEPE = enableIEPE;
        }
    }
}
