/*
 * Profile contract: read the profile limit and the stored profiles through out parameters, and
 * save one profile.
 */
using SOLRATRA.FX.Core.Constant;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Profile
{
    public interface IProfileManager
    {
        Result GetMaxNumberOfProfiles(out int maxNumOfProfiles);
        Result GetProfiles(out IList<Profile> profiles);
        Result SaveProfile(Profile profile);
    }
}
