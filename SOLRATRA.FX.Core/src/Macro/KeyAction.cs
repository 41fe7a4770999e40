/*
 * Base for key actions. Each subclass here overrides all three get-only properties and sets them
 * in its constructor.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public class KeyAction
    {
        public virtual Guid ID { get; }
        public virtual string Name { get; }
        public virtual ActionType ActionType { get; }
    }
}
