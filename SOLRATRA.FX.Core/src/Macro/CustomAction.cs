/*
 * Key action whose type is always Custom, since the constructor takes no type argument. It carries
 * the target key IDs and a description, and every member is fixed at construction.
 */
using SOLRATRA.FX.Core.Constant;
using System;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class CustomAction : KeyAction
    {
        public override Guid ID { get; }
        public override string Name { get; }
        public override ActionType ActionType { get; }
        public IList<int> TargetKeys { get; }
        public string Description { get; }

        public CustomAction(Guid id, string name, IList<int> targetKeys, string description)
        {
            ID = id;
            Name = name;
            ActionType = ActionType.Custom;
            TargetKeys = targetKeys;
            Description = description;
        }
    }
}
