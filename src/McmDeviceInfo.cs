using System;

namespace FENLERIO
{
    /// <summary>
    /// Contains information for MCM device
    /// </summary>
    public class McmDeviceInfo
    {
        /// <summary>
        /// The module type for the device (Read only)
        /// </summary>
        public string ModuleType { get; internal set; }
         
        /// <summary>
        /// The device Id for the device (Read only)
        /// </summary>
        public UInt16 DeviceId { get; internal set; }

        /// <summary>
        /// The card Id(MCM card Number) for the device (Read only)
        /// </summary>
        public UInt16 CardId { get; internal set; }
        /// <summary>
        /// The ip for the device (Used when registering card, Read only)
        /// </summary>
        public string Ip { get; internal set; }
        /// <summary>
        /// The mac for the device (Read only)
        /// </summary>
        public string Mac { get; internal set; }
        /// <summary>
        /// The host name for the device (Read only)
        /// </summary>
        public string HostName { get; internal set; }
    }
}
