/*
 * Named LED group with a fixed ID. Unlike Sequence, its LEDs list holds Led objects rather than
 * LED IDs.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class Group
    {
        public int ID { get; }
        public string Name { get; set; }
        public IList<Led> LEDs { get; set; }

        public Group(int id, string name, IList<Led> leds)
        {
            ID = id;
            Name = name;
            LEDs = leds;
        }
    }
}
