/*
 * Registers two entry types on the device manager's synchronized queue and exposes methods that
 * only enqueue. Start queues one initialization entry, and processing it just sleeps 50 ms on the
 * thread that runs it. SetKeyActions queues the key-action list and returns Success at once. A new
 * key-action list is dropped whenever its comparison array holds any entry, while initialization
 * entries are never dropped.
 */
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using NorlaLia.Core.Common;
using System.Collections.Generic;
using System.Threading;

namespace NorlaLia.Core.Device
{
    internal class MacroDevice
    {
        DeviceManager _deviceManager;
        System.Action<IList<ActionPerKey>> _setKeyActionsQueuer;
        System.Action<InitializeInfo> _initializerQueuer;

        public MacroDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _initializerQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<InitializeInfo>(initializerDuplicateEntryFinderCallBack, initializerEntryProcessorCallBack);
            _setKeyActionsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<IList<ActionPerKey>>(setKeyActionsDuplicateEntryFinderCallBack, setKeyActionsEntryProcessorCallBack);
        }

        public void Start()
        {
            // Each call queues a new, empty InitializeInfo, which carries no data and only
            // triggers the pause.
            _initializerQueuer(new InitializeInfo());
        }

        public void Stop()
        {
        }

        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal, int profileId)
        {
            _setKeyActionsQueuer(actionsPerKey);
            return Result.Success;
        }

        public int GetCurrentMacroMode()
        {
            // Always reports mode 0.
            return 0;
        }

        public void SetCurrentMacroMode(int modeID)
        {
        }

        private bool initializerDuplicateEntryFinderCallBack(InitializeInfo initInfo, InitializeInfo[] initInfoArray, IEnumerable<object> allValues)
        {
            // Never drops, so calling Start twice queues two pauses.
            return false;
        }

        private void initializerEntryProcessorCallBack(InitializeInfo initializeInfo)
        {
            // Workaround so things get smoother at boot time
            System.Threading.Thread.Sleep(50); // Needs at least 10-30. Good margin (above 10) but since this is not noticeable at boot time we add some more padding 10->50; Should check later if it can be pushed to higher standards 10-30.
        }

        private bool setKeyActionsDuplicateEntryFinderCallBack(IList<ActionPerKey> actionsPerKey, IList<ActionPerKey>[] actionsPerKeyToCompareArray, IEnumerable<object> allValues)
        {
            if (actionsPerKeyToCompareArray.Length > 0)
            {
                // Any entry in the comparison array drops the new list, whatever the contents of
                // either.
                return true;
            }

            return false;
        }

        private void setKeyActionsEntryProcessorCallBack(IList<ActionPerKey> actionsPerKey)
        {
        }

        internal class InitializeInfo
        {
            public InitializeInfo()
            {
            }
        }
    }
}
