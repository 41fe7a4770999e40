using SOLRATRA.FX.Core.Lighting;

namespace NorlaLia.Core.Lighting
{
    /// <summary>
    /// A custom animation as LightingManager hands it to a LightingDevice: the profile it is for and
    /// whether the device keeps it as its default.
    /// </summary>
    internal class AnimationWithCustomInfo
    {
        public Animation animation;
        public int profileId;
        public bool isSave;
    }

    /// <summary>
    /// A predefined animation with the same profile and save information.
    /// </summary>
    internal class PredefinedAnimationWithCustomInfo
    {
        public PredefinedAnimation animation;
        public int profileId;
        public bool isSave;
    }
}
