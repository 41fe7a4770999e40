/*
 * Actions played over a list of LEDs, with a loop flag and an integer PlayOnEvent code.
 */
namespace NorlaLia_Metadata.Classes
{
    public class SequenceInfo
    {
        public bool IsLooped { get; set; }
        public int PlayOnEvent { get; set; }
        public int[] LEDs { get; set; }
        public ActionInfo[] Actions { get; set; }
    }
}
