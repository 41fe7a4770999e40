/*
 * Firmware contract: read the version, test a file for upgrade need, flash it with a reboot flag,
 * and report percent progress.
 */
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Common
{
    public interface IFWUpgradeManager
    {
        event OnProgressChangedEvent OnProgressChanged;
        Result GetFWVersion(out string version);
        Result IsFWUpgradeRequired(string filename, out bool isUpgradeRequired);
        Result FlashFW(string filename, out bool rebootRequired);
    }
}
