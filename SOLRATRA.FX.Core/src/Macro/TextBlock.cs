/*
 * Key action that carries text instead of events. The caller-chosen type, the repeat option and
 * the delay are fixed at construction. MaxRepeatCount alone is settable and starts at 0.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class TextBlock : KeyAction
    {
        public override Guid ID { get; }
        public override string Name { get; }
        public override ActionType ActionType { get; }
        public string Text { get; }
        public RepeatOption RepeatOption { get; }
        public int Delay { get; }
        public int MaxRepeatCount { get; set; }

        public TextBlock(Guid id, string name, ActionType actionType, RepeatOption repeatOption, int delay, string text)
        {
            ID = id;
            Name = name;
            ActionType = actionType;
            RepeatOption = repeatOption;
            Delay = delay;
            Text = text;
        }
    }
}
