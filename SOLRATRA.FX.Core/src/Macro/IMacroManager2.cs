/*
 * Adds a custom-action list returned directly, without a Result code.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Macro
{
    public interface IMacroManager2 : IMacroManager
    {
         IList<CustomAction> GetCustomActions();
    }
}
