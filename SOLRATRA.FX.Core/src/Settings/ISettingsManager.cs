/*
 * Settings contract that takes string key-value pairs, plus a reset to defaults. Both methods
 * return void.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Settings
{
    public interface ISettingsManager
    {
        void ApplySettings(IDictionary<string, string> settings);
        void RestoreDefaults();
    }
}
