/*
 * Describes how analog input acquisition starts: a trigger type plus one digital and one analog
 * trigger setting. The constructor creates both sub-settings together and they cannot be replaced,
 * only edited through their properties, so both exist whatever Type holds.
 */
using System;

namespace FENLERIO
{
    public sealed class AITrigger
    {
        public AITriggerType Type { get; set; }
        public AIDigitalTrigger Digital { get; }
        public AIAnalogTrigger Analog { get; }

        public AITrigger(AITriggerType type = AITriggerType.Immediate)
        {
            Digital = new AIDigitalTrigger();
            Analog = new AIAnalogTrigger();
            Type = type;
        }
    }

    internal delegate void CallbackDelegate();


    public sealed class AIDigitalTrigger
    {
        public AIDigitalTriggerSource Source { get; set; }
        public AIDigitalTriggerEdge Edge { get; set; }

        /// <summary>
        /// Internal, so only AITrigger creates it; it defaults to source DIO0 with a rising edge.
        /// </summary>
        internal AIDigitalTrigger(AIDigitalTriggerEdge edge = AIDigitalTriggerEdge.Rising)
        {
            this.Source = AIDigitalTriggerSource.DIO0;
            this.Edge = edge;
        }
    }

    public sealed class AIAnalogTrigger
    {
        public AIAnalogTriggerSource Source { get; set; }
        public AIAnalogTriggerCondition Condition { get; set; }
        public double Level { get; set; }

        /// <summary>
        /// Defaults to source AI0, a rising condition and a level of 0.1.
        /// </summary>
        internal AIAnalogTrigger(AIAnalogTriggerSource src = AIAnalogTriggerSource.AI0, AIAnalogTriggerCondition edge = AIAnalogTriggerCondition.Rising, double level = 0.1)
        {
            this.Source = src;
            this.Condition = edge;
            this.Level = level;
        }

    }
}
