/*
 * Key action holding a path string, with the type chosen by the caller. All members are fixed at
 * construction.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class Shortcut : KeyAction
    {
        public override Guid ID { get; }
        public override string Name { get; }
        public override ActionType ActionType { get; }
        public string Path { get; }

        public Shortcut(Guid id, string name, ActionType actionType, string path)
        {
            ID = id;
            Name = name;
            ActionType = actionType;
            Path = path;
        }
    }
}
