/*
 * One animation entry of a lighting description, identified by ID and description, pairing its
 * capabilities with values for brightness, tempo, duration, colors, direction and angle.
 */
namespace NorlaLia_Metadata.Classes
{
    public class AnimationInfo
    {
        public int ID                                   { get; set; }
        public string Description                       { get; set; }
        public AnimationCapabilitiesInfo Capabilities   { get; set; }
        public int Brightness                           { get; set; }
        public int Tempo                                { get; set; }
        public int Duration                             { get; set; }
        public uint[] Colors                            { get; set; }
        public int Direction                            { get; set; }
        public int Angle                                { get; set; }
        /// <summary>
        /// Each sequence names its own LED list and actions; Newtonsoft.Json leaves this null when
        /// the JSON omits it.
        /// </summary>
        public SequenceInfo[] Sequences                 { get; set; }
    }
}
