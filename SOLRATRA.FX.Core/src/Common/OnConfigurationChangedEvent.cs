/*
 * Event signature naming which ConfigElement of a device changed.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnConfigurationChangedEvent(object sender, ConfigElement arg);
}
