/*
 * Answers every profile query with Result.NotSupported and sets any out value to 0 or null; Start
 * and Stop do nothing and the device manager is only stored.
 */
using System.Collections.Generic;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Profile;

namespace NorlaLia.Core.Device
{
    class ProfileDevice
    {
        private DeviceManager _deviceManager;

        public ProfileDevice(DeviceManager deviceManager)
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
			// Callers must check the result before they use the out values, which here are always
			// 0 or null.
			maxNumOfProfiles = 0;
			return Result.NotSupported;
		}

		public Result GetProfiles(out IList<SOLRATRA.FX.Core.Profile.Profile> profiles)
		{
			profiles = null;
			return Result.NotSupported;
		}

		public Result SaveProfile(SOLRATRA.FX.Core.Profile.Profile profile)
		{
			return Result.NotSupported;
		}
	}
}
