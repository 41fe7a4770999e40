/*
 * Pairs a mode ID with a KeyAction, which may be any subclass.
 */
namespace SOLRATRA.FX.Core.Macro
{
    public sealed class ActionPerMode
    {
        public int ModeID { get; set; }
        public KeyAction Macro { get; set; }
    }
}
