/*
 * Immutable key descriptor holding an ID, a name, raw int flags and its KeyCapabilities.
 */
namespace SOLRATRA.FX.Core.Macro
{
    public sealed class Key
    {
        public int ID { get; }
        public string Name { get; }
        public int Flags { get; }
        public KeyCapabilities Capabilities { get; }

        public Key(int id, string name, int flags, KeyCapabilities capabilities)
        {
            ID = id;
            Name = name;
            Flags = flags;
            Capabilities = capabilities;
        }
    }
}
