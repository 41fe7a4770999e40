/*
 * Passes each profile query and save straight to the device manager's ProfileDevice, returning its
 * Result and out values unchanged, with no checks of its own.
 */
using SOLRATRA.FX.Core;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Profile;
using NorlaLia.Core.Common;
using System.Collections.Generic;

namespace NorlaLia.Core.Profile
{
    class ProfileManager : IProfileManager
    {
        protected DeviceManager _deviceManager;

        public ProfileManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        #region IProfileManager Members

        public Result GetMaxNumberOfProfiles(out int maxNumOfProfiles)
        {
            return _deviceManager.ProfileDevice.GetMaxNumberOfProfiles(out maxNumOfProfiles);
        }

        public Result GetProfiles(out IList<SOLRATRA.FX.Core.Profile.Profile> profiles)
        {
            return _deviceManager.ProfileDevice.GetProfiles(out profiles);
        }

        public Result SaveProfile(SOLRATRA.FX.Core.Profile.Profile profile)
        {
            return _deviceManager.ProfileDevice.SaveProfile(profile);
        }
        #endregion
    }
}
