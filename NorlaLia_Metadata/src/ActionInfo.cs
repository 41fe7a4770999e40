/*
 * One step of an animation sequence: an effect code with its tempo, duration and colors.
 */
namespace NorlaLia_Metadata.Classes
{
    public class ActionInfo
    {
        public int Effect { get; set; }
        public int Tempo { get; set; }
        public int Duration { get; set; }
        public uint[] Colors { get; set; }
    }
}
