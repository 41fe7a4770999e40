namespace NorlaLia.Core.Profile
{
    using System.Collections.Generic;

    using NorlaLia.Core.Common;

    using SOLRATRA.FX.Core.Constant;
    using SOLRATRA.FX.Core.Profile;

    /// <summary>
    /// Class is specialized to manage the profiles of our device.
    /// </summary>
    internal class ProfileManager : IProfileManager
    {
        #region Private members

        /// <summary>
        /// Device manager instance
        /// </summary>
        protected DeviceManager _deviceManager;

        #endregion

        #region Constructor / Initialization

        /// <summary>
        /// Create an instance.
        /// </summary>
        public ProfileManager(DeviceManager deviceManager)
        {
            // Every call is forwarded to ProfileDevice on this instance, so the manager holds no
            // profile state of its own and a null deviceManager only fails when a method is first
            // called.
            _deviceManager = deviceManager;
        }

        #endregion

        #region IProfileManager Members

        /// <summary>
        /// Get the maximum number of profiles supported by the device.
        /// </summary>
        /// <param name="maxNumOfProfiles">Number of profiles that the device supports.</param>
        /// <returns>Status of the operation</returns>
        public Result GetMaxNumberOfProfiles(out int maxNumOfProfiles)
        {
            // The count and Result come straight from the device layer, with no clamping or
            // validation here.
            return _deviceManager.ProfileDevice.GetMaxNumberOfProfiles(out maxNumOfProfiles);
        }

        /// <summary>
        /// Get an array of all profiles on the device.
        /// </summary>
        /// <param name="profiles">Profiles found on the device.</param>
        /// <returns>Status of the operation</returns>
        public Result GetProfiles(out IList<Profile> profiles)
        {
            // The list is passed through as given, so its contents on failure depend on the device
            // layer.
            return _deviceManager.ProfileDevice.GetProfiles(out profiles);
        }

        /// <summary>
        /// Saves the given profile to the device.
        /// </summary>
        /// <param name="profile">Profile to save.</param>
        /// <returns>Status of the operation</returns>
        public Result SaveProfile(Profile profile)
        {
            // The profile is handed on unchecked, so null or duplicate handling rests with the
            // device layer.
            return _deviceManager.ProfileDevice.SaveProfile(profile);
        }

        #endregion
    }
}
