using System;

namespace FENLERIO
{
    /// <summary>
    /// One digital output port; BitNum is always a single zero when created by the task.
    /// </summary>
    public sealed class DOChannel
    {
        /// <summary>
        /// 
        /// 端口号
        /// </summary>
        public Int32 PortNum { get; set; }
        /// <summary>
        /// 
        /// 位号
        /// </summary>
        public Int32[] BitNum { get; set; }
        /// <summary>
        /// Internal so channels are only created through FENLERIODOTask.AddChannel.
        /// </summary>
        internal DOChannel(Int32 portNum, Int32[] bitNum)
        {
            this.PortNum = portNum;
            this.BitNum = bitNum;
        }
    }

    
}
