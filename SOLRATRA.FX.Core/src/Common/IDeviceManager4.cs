/*
 * Adds audio capability flags on top of IDeviceManager3's members.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Common
{
    public interface IDeviceManager4 : IDeviceManager3
    {
        AudioDevCapability AudioDeviceCapability { get; }
    }
}
