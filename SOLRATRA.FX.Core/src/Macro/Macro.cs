/*
 * Key action with the same shape as Keystroke, except that Events can be replaced after
 * construction. The caller picks the action type, and MaxRepeatCount stays 0 until set.
 */
using SOLRATRA.FX.Core.Constant;
using System;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class Macro : KeyAction
    {
        public override Guid ID { get; }
        public override string Name { get; }
        public override ActionType ActionType { get; }
        public IList<MacroEvent> Events { get; set; }
        public RepeatOption RepeatOption { get; }
        public int Delay { get; }
        public int MaxRepeatCount { get; set; }

        public Macro(Guid id, string name, ActionType actionType, RepeatOption repeatOption, int delay, IList<MacroEvent> events)
        {
            ID = id;
            Name = name;
            ActionType = actionType;
            RepeatOption = repeatOption;
            Delay = delay;
            Events = events;
        }
    }
}
