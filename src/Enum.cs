/*
 * Enumerations for trigger, clock, coupling, recording and acquisition settings, several with
 * explicit numeric codes, plus internal codes and status bits. Analog trigger sources take 1 to 4
 * and digital sources take 5 to 8, so the two sets never share a value.
 */
namespace FENLERIO
{
    public enum AITriggerType
    {
        Immediate,
        Digital,
        Analog,
    }

    public enum AIClockEdge
    {
        Rising,
        Falling,
    }

    public enum AIAnalogTriggerSource
    {
        AI0 = 0x1,
        AI1 = 0x2, 
        AI2 = 0x3,
        AI3 = 0x4,
    }

    public enum AIAnalogTriggerCondition
    {
        Rising = 0x0, //"普通正边沿方式"
        Falling = 0x10, //"普通负边沿方式"
    }

    public enum AIDigitalTriggerSource
    {
        DIO0 = 0x5,
        DIO1 = 0x6,
        DIO2 = 0x7,
        DIO3 = 0x8,
    };

    /// <summary>
    /// Rising and Falling use the same values, 0 and 0x10, as AIAnalogTriggerCondition.
    /// </summary>
    public enum AIDigitalTriggerEdge
    {
        Rising = 0x0, 
        Falling = 0x10,
    }

    public enum AITriggerGate
    {
        HighActive = 0x0, //"高电平有效方式"
        LowActive = 0x1, //"低电平有效方式"
        None = 0x2 //"无门控方式"
    }

    public enum Coupling
    {
        DC = 0,//"直流耦合方式"
        AC = 0x10, //"交流耦合方式"
    }

    public enum RecordMode
    {
        FiniteLength =0x0, 
        Infinite =0x1, 
    }

    public enum FileFormat
    {
        Bin = 0x0,
    }

    public enum AIMode
    {
        Finite = 0x0,
        Continuous =0x1,
        Record=0x2,
    }

    /// <summary>
    /// 触发源：Immediate为软件触发（MCM_AI_TRGSRC_SOFT），DIN0为DIO0（MCM_AI_TRGSRC_DIO0）。
    /// </summary>
    internal enum AITriCfgSource
    {
        /// <summary>
        /// DIN0 has the value 5, the same as AIDigitalTriggerSource.DIO0.
        /// </summary>
        Immediate = 0,
        DIN0 = 5,
    }

    /// <summary>
    /// 转换时钟源，作为wConvSrc传入（MCM_AI_CONVSRC_INT）。
    /// </summary>
    internal enum AITriStartSource
    {
        Immediate = 0,
    }

    /// <summary>
    /// 触发模式，作为wTrigMode传入（MCM_AI_TRGMOD_POST）。
    /// </summary>
    internal enum AITriStopSource
    {
        Immediate = 0,
    }

    internal enum DAQ_STATUS
    {
        /// <summary>
        /// The two statuses sit in separate bits, 0x1 and 0x2.
        /// </summary>
        DATA_READY = 0x1,
        DATA_LOSE = 0x2,
    }
  
}
