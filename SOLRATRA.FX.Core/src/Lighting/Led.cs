/*
 * LED descriptor with a fixed ID, capabilities and pseudo-device index, plus a settable name,
 * location and position. The two constructors differ in how Location starts.
 */
using Newtonsoft.Json;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class Led
    {
        public int ID { get; }
        public string Name { get; set; }
        public LedCapabilities Capabilities { get; }
        public int PseudoDeviceIndex { get; }
        public uint Location { get; set; }
        public uint[] Position { get; set; }

        public Led(int id, string name, int pseudoDeviceIndex, LedCapabilities capabilities)
        {
            ID = id;
            Name = name;
            Capabilities = capabilities;
            PseudoDeviceIndex = pseudoDeviceIndex;
        }

        /// <summary>
        /// Json.NET uses this constructor when deserializing. A four-argument call in code binds to
        /// the other constructor, because C# prefers overloads that need no default arguments, so
        /// Location is 0 there rather than this default.
        /// </summary>
        [JsonConstructor]
        public Led(int id, string name, int pseudoDeviceIndex, LedCapabilities capabilities,
                   uint location = 134217727u, uint[] position = null)
        {
            ID = id;
            Name = name;
            Capabilities = capabilities;
            PseudoDeviceIndex = pseudoDeviceIndex;
            Location = location;
            Position = position;
        }
    }
}
