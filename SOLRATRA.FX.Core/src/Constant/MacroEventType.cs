/*
 * Kind of macro event. TimeSpanEvent sets 0 and KeyboardEvent sets 1.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum MacroEventType
    {
        TimeSpan = 0,
        Keyboard = 1
    }
}
