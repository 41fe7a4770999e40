/*
 * Keeps the DeviceManager it is given but never uses it; Start and Stop do nothing, and all three
 * profile calls return Result.Failure without touching the device.
 */
using SOLRATRA.FX.Core.Constant;
using NorlaLia.Core.Common;
using NorlaLia.Core.Profile;
using System.Collections.Generic;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Every profile query fails with an empty result, so callers must handle Result.Failure.
    /// </summary>
    internal class ProfileDevice
    {
        private DeviceManager _deviceManager;

        public ProfileDevice (DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }


        public void Start()
        {
        }

        public void Stop()
        {
        }

        public Result GetMaxNumberOfProfiles(out int maxNumOfProfiles)
        {
            // An out parameter must be set before returning, and zero profiles matches the failed
            // result.
            maxNumOfProfiles = 0;
            return Result.Failure;
        }

        public Result GetProfiles(out IList<SOLRATRA.FX.Core.Profile.Profile> profiles)
        {
            // Callers get null, not an empty list, so they must check the Result before
            // enumerating profiles.
            profiles = null;
            return Result.Failure;
        }

        public Result SaveProfile(SOLRATRA.FX.Core.Profile.Profile profile)
        {
            return Result.Failure;
        }
    }
}
