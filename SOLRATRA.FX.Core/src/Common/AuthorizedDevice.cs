/*
 * Plain settable record naming one device by VID, PID, model, store ID and version.
 * MetadataRequired starts true unless it is set.
 */
namespace SOLRATRA.FX.Core.Common
{
    public sealed class AuthorizedDevice
    {
        public string VID { get; set; }

        public string PID { get; set; }

        public string Model { get; set; }

        public bool MetadataRequired { get; set; } = true;

        public string OPStoreID { get; set; }

        public string Version { get; set; }
    }
}
