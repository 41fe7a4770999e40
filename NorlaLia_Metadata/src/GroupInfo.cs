/*
 * A numbered, described group that holds a list of LED numbers.
 */
namespace NorlaLia_Metadata.Classes
{
    public class GroupInfo
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public int[] LEDs { get; set; }
    }
}
