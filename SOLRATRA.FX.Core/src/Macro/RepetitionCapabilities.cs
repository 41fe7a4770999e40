/*
 * Repetition support: key-press and toggling booleans and a delay range, all fixed at
 * construction. RepeatXNumberOfTimes is settable and false until assigned.
 */
using SOLRATRA.FX.Core.Common;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class RepetitionCapabilities
    {
        public bool KeyPress { get; }
        public bool Toggling { get; }
        public MinMaxValues Delay { get; }
        public bool RepeatXNumberOfTimes { get; set; }

        public RepetitionCapabilities(bool keyPress, bool toggling, MinMaxValues delay)
        {
            KeyPress = keyPress;
            Toggling = toggling;
            Delay = delay;
        }
    }
}
