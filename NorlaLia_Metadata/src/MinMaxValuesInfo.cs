/*
 * An integer range given by minimum, maximum and step size, used for macro delays.
 */
namespace NorlaLia_Metadata.Classes
{
    public class MinMaxValuesInfo
    {
        public int Min  { get; set; }
        public int Max  { get; set; }
        public int Step { get; set; }
    }
}
