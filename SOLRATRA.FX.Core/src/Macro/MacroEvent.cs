/*
 * Base for macro events. Subclasses override ID and Type.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public class MacroEvent
    {
        public virtual Guid ID { get; }
        public virtual MacroEventType Type { get; }
    }
}
