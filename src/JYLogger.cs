namespace FENLERIO
{
    /// <summary>
    /// Levels rise in severity from DEBUG at 0 to FATAL at 4.
    /// </summary>
    public enum JYLogLevel
    {
        DEBUG = 0,
        INFO,
        WARN,
        ERROR,
        FATAL,
    }

    //ASAM多态DAQ USB 类型
    internal enum MCMDAQ_TYPE
    {
        /// <summary>
        /// Module type code used to identify a USB-204 device.
        /// </summary>
        MCM_204 = 0xcc,//!<多态DAQ USB-204 设备
    };
}
