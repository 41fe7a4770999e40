/*
 * Adds the device's connection mode, a flag set, to IDeviceManager2.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Common
{
    public interface IDeviceManager3 : IDeviceManager2
    {
        DeviceConnectionMode ConnectionMode { get; }
    }
}
