/*
 * Error codes that the task classes pass as the first argument of JYDriverException, such as
 * InitializeFailed, LineNumError, IncorrectCallOrder, DIBitLenError and InterError. Apart from
 * UnKnown at 0, the codes count down by one from -10000 to -10040, and no value is used twice.
 */
namespace FENLERIO
{
    public enum JYDriverExceptionPublic
    {
        UnKnown = 0,
        InitializeFailed = -10000,
        TimeOut = -10001,
        ErrorParam = -10002,
        IncorrectCallOrder = -10003,
        CannotCall = -10004,
        UserBufferError = -10005,
        BufferOverflow = -10006,
        BufferDownflow = -10007,
        HardwareResourceReserved = -10008,
        aiIsStart = -10009,
        RangeError = -10010,
        terminalCfgError = -10011,
        AddChnIdError = -10012,
        AddChnIdsError = -10013,
        IncorrectModeChoose = -10014,
        RawDataLenError = -10015,
        ErrorSamplesperChannel = -10016,
        UserBufferLenError = -10017,
        adlinkErr = -10018,
        ConfigDoubleBufferError = -10019,
        samplesPerChannelError = -10020,
        SampleOver = -10021,
        AOIncorrectCallOrder = -10022,
        AOIsStart = -10023,
        ErrorSampleToUpdate = -10024,
        AOUserBufferError = -10025,
        IncorrectWriteCallOrder = -10026,
        IncorrectWriteUseBuff = -10027,
        CountChanlIdError = -10028,
        CINotStart = -10029,
        CannotCallReadMeasure = -10030,
        ExternalClockRateError = -10031,
        DIOConfigError = -10032,
        CONotStart = -10033,
        LineNumError = -10034,
        /// <summary>
        /// Thrown by both the DI and DO tasks when the user buffer is shorter than the channel
        /// list.
        /// </summary>
        DIBitLenError = -10035,
        DOLineNumError = -10036,
        NoError = -10037,
        ConfigContAcqError = -10038, //			配置连续采集失败
        /// <summary>
        /// The DI and DO tasks throw this when a native port call returns nonzero, with that result
        /// in the message.
        /// </summary>
        InterError = -10039,
        CallError = -10040,//			函数调用出错
    }
}
