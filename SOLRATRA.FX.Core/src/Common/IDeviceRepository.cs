/*
 * Exposes the known device managers and raises sender-only events on connect and disconnect.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Common
{
    public interface IDeviceRepository
    {
        IList<IDeviceManager> Devices { get; }
        event OnNotificationEvent DeviceConnected;
        event OnNotificationEvent DeviceDisconnected;
    }
}
