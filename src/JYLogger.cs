/*
 * Formats messages and writes them through Trace. The form without a level logs at INFO, as the DI
 * and DO tasks do for native call failures.
 */
using System.Diagnostics;

namespace FENLERIO
{
    /// <summary>
    /// 日志：格式化文本，并连同级别写一行到System.Diagnostics.Trace。
    /// </summary>
    internal static class JYLog
    {
        public static void Print(string format, params object[] args)
        {
            Print(JYLogLevel.INFO, format, args);
        }

        public static void Print(JYLogLevel level, string format, params object[] args)
        {
            // With no args the format is written unchanged, so Print("a={0}") outputs "[INFO]
            // a={0}" without passing it through string.Format.
            Trace.WriteLine(string.Format("[{0}] {1}", level, args.Length > 0 ? string.Format(format, args) : format));
        }
    }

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
        MCM_204 = 0xcc,//!<多态DAQ USB-204 设备
    };
}
