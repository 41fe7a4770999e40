/*
 * Key action holding a list of macro events with a repeat option and a delay, and the caller
 * chooses its action type. MaxRepeatCount is the only settable member and is 0 until assigned,
 * while Events is fixed once constructed.
 */
using SOLRATRA.FX.Core.Constant;
using System;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class Keystroke : KeyAction
    {
        public override Guid ID { get; }
        public override string Name { get; }
        public override ActionType ActionType { get; }
        public IList<MacroEvent> Events { get; }
        public RepeatOption RepeatOption { get; }
        public int Delay { get; }
        public int MaxRepeatCount { get; set; }

        public Keystroke(Guid id, string name, ActionType actionType, RepeatOption repeatOption, int delay, IList<MacroEvent> events)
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
