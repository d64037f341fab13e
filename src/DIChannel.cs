using System;

namespace FENLERIO
{
    /// <summary>
    /// One digital input port; BitNum is always set to a single zero by the task.
    /// </summary>
    public sealed class DIChannel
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
        /// Internal so channels are only created through FENLERIODITask.AddChannel.
        /// </summary>
        internal DIChannel(Int32 portNum, Int32[] bitNum)
        {
            this.PortNum  = portNum;
            this.BitNum = bitNum;
        }
    }
}
