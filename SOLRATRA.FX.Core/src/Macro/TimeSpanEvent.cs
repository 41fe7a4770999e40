/*
 * Macro event holding a time span whose Type is always TimeSpan. Milliseconds is a settable
 * double, so fractions like 12.5 are kept.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class TimeSpanEvent : MacroEvent
    {
        public override Guid ID { get; }
        public override MacroEventType Type { get; }
        public double Milliseconds { get; set; }

        public TimeSpanEvent(Guid id, double milliseconds)
        {
            ID = id;
            Type = MacroEventType.TimeSpan;
            Milliseconds = milliseconds;
        }
    }
}
