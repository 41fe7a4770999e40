/*
 * Adds profile management on top of the base device contract.
 */
using SOLRATRA.FX.Core.Profile;

namespace SOLRATRA.FX.Core.Common
{
    public interface IDeviceManager2 : IDeviceManager
    {
        IProfileManager ProfileManager { get; }
    }
}
