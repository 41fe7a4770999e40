/*
 * Contract for one device: its identity, type and keyboard layout, plus the sub-managers for
 * lighting, macros, macro modes, settings and firmware that callers reach through it. Initialize,
 * Release and the animation query return a Result code. Connected, Disconnected and
 * ConfigurationChanged notify subscribers. Outgoing text leaves through the SendMessage event,
 * while MessageRecived takes text in the other direction.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Settings;
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Common
{
    public interface IDeviceManager
    {
        string Model { get; }
        string VID { get; }
        string PID { get; }
        string Name { get; }
        DeviceType DeviceType { get; }
        KeyboardLayout SupportedKeyboardLayout { get; }
        int Instance { get; }
        bool IsConnected { get; }
        IMacroModeProvider MacroModeProvider { get; }
        ILightingManager LightingManager { get; }
        IMacroManager MacroManager { get; }
        ISettingsManager SettingsManager { get; }
        IFWUpgradeManager FWUpgradeManager { get; }
        event OnNotificationEvent Connected;
        event OnNotificationEvent Disconnected;
        event OnConfigurationChangedEvent ConfigurationChanged;
        event OnSendMessageEvent SendMessage;
        Result Initialize();
        Result Release();
        SupportedInterfaces SupportedInterfaces { get; }
        bool ConvertPredefinedAnimation { get; }
        Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
        void MessageRecived(string message);
    }
}
