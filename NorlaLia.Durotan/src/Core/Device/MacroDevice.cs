using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using System.Collections.Generic;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// The keyboard keeps no macros: the key actions are only kept here, and SettingsDevice hands
    /// the one for the current mode to the macro engine when an M key is pressed.
    /// </summary>
    internal class MacroDevice
    {
        private IList<ActionPerKey> _currentActionsPerKey;

        /// <summary>
        /// The list last given to SetKeyActions, read under the lock it is replaced under.
        /// </summary>
        internal IList<ActionPerKey> CurrentActionsPerKey
        {
            get
            {
                lock (this)
                {
                    return _currentActionsPerKey;
                }
            }
        }

        public MacroDevice(DeviceManager deviceManager)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// isTemporal and profileId change nothing: the list is kept as given.
        /// </summary>
        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal, int profileId)
        {
            lock (this)
            {
                _currentActionsPerKey = actionsPerKey;
            }
            return Result.Success;
        }

        /// <summary>
        /// The keyboard keeps no macro mode, so each connect starts in mode 0.
        /// </summary>
        public int GetCurrentMacroMode()
        {
            return 0;
        }

        public void SetCurrentMacroMode(int modeID)
        {
        }
    }
}
