/*
 * Macro repeat modes numbered 0 to 3 explicitly, with None as the zero value.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum RepeatOption
    {
        None = 0,
        Toggle = 1,
        WhilePressed = 2,
        RepeatXNumberOfTimes = 3
    }
}
