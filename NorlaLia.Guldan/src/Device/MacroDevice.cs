/*
 * Converts per-key button assignments into mouse macro data and sends it to the device through the
 * synchronized queue. SetKeyActions only enqueues the list. The registered processor later builds
 * one MacroData per key from that key's first mode and picks its switch code type. It then
 * translates keystroke or macro events into make, break, delay and end records, stores the list as
 * the current assignment and sends the records sorted by button id. CurrentActionsPerKey and the
 * processor share one lock on the instance.
 */
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaLia.Core.Device
{
    internal class MacroDevice
    {
        /// <summary>
        /// Its underlying type is ushort, so isModifierKey can pass a ushort virtual key straight
        /// to Enum.IsDefined.
        /// </summary>
        private enum ModifierKeys : ushort
        {
            Shift = 0x10,
            Control = 0x11,
            Menu = 0x12,
            LeftWindows = 0x5B,
            RightWindows = 0x5C,
            LeftShift = 0xA0,
            RightShift = 0xA1,
            LeftControl = 0xA2,
            RightControl = 0xA3,
            LeftMenu = 0xA4,
            RightMenu = 0xA5
        }

        private DeviceManager _deviceManager;

        private Action<IList<ActionPerKey>> _setKeyActionsQueuer;

        /// <summary>
        /// Holds the last list the processor handled, not the last one submitted, and stays null
        /// until the first queued entry is processed.
        /// </summary>
        private IList<ActionPerKey> _currentActionsPerKey;
        internal IList<ActionPerKey> CurrentActionsPerKey
        {
            get
            {
                // Locks on the same object the processor uses when it replaces the list, so a
                // reader gets either the old or the new reference.
                lock (this)
                {
                    return _currentActionsPerKey;
                }
            }
        }
        public MacroDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
            _setKeyActionsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<IList<ActionPerKey>>(setKeyActionsDuplicateEntryFinderCallBack, setKeyActionsEntryProcessorCallBack);
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal, int profileId)
        {
            // Returns Success as soon as the list is queued, before anything reaches the device.
            _setKeyActionsQueuer(actionsPerKey);
            return Result.Success;
        }

        public int GetCurrentMacroMode()
        {
            return 0;
        }

        public void SetCurrentMacroMode(int modeID)
        {

        }



        #region SetKeyActions

        /// <summary>
        /// Any non-empty comparison array makes the new list a duplicate, whatever the lists
        /// contain.
        /// </summary>
        private bool setKeyActionsDuplicateEntryFinderCallBack(IList<ActionPerKey> actionsPerKey, IList<ActionPerKey>[] actionsPerKeyToCompareArray, System.Collections.Generic.IEnumerable<object> allValues)
        {
            if (actionsPerKeyToCompareArray.Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keys with no modes produce no MacroData at all, and only the first mode's macro is used
        /// for each key.
        /// </summary>
        private void setKeyActionsEntryProcessorCallBack(IList<ActionPerKey> actionsPerKey)
        {
            List<MouseDevice.MacroData> macroDataList = new List<MouseDevice.MacroData>();
            foreach (ActionPerKey actionPerKey in actionsPerKey)
            {
                if (actionPerKey.ActionPerMode.Count > 0)
                {
                    KeyAction action = actionPerKey.ActionPerMode[0].Macro;
                    MouseDevice.MacroData data;

                    IList<MacroEvent> events = null;
                    // Media keys, app launches and the middle and tilt buttons are sent as vendor
                    // switch codes, unless the action is the sniper activator, which wins on
                    // either path.
                    if (action.ActionType == Constant.MediaKey || action.ActionType == Constant.AppLuanch || actionPerKey.KeyID == (int)MouseDevice.MouseButtonId.Middle || actionPerKey.KeyID == (int)MouseDevice.MouseButtonId.LeftTilt || actionPerKey.KeyID == (int)MouseDevice.MouseButtonId.RightTilt)
                    {
                        // The Guid test selects Sniper by action ID even when the action type is
                        // not SniperButtonActivator.
                        if (action.ActionType == Constant.SniperButtonActivator || action.ID == new Guid("{C2572AE1-A383-4CB5-9EFB-C673309D7495}"))
                        {
                            data = new MouseDevice.MacroData((byte)actionPerKey.KeyID, MouseDevice.SwitchCodeType.Sniper);
                        }
                        else
                        {
                            data = new MouseDevice.MacroData((byte)actionPerKey.KeyID, MouseDevice.SwitchCodeType.Vendor);
                        }
                    }
                    else
                    {
                        if (action.ActionType == Constant.SniperButtonActivator || action.ID == new Guid("{C2572AE1-A383-4CB5-9EFB-C673309D7495}"))
                        {
                            data = new MouseDevice.MacroData((byte)actionPerKey.KeyID, MouseDevice.SwitchCodeType.Sniper);
                        }
                        else
                        {
                            data = new MouseDevice.MacroData((byte)actionPerKey.KeyID, MouseDevice.SwitchCodeType.Default);
                        }
                    }
                    macroDataList.Add(data);

                    // Keystrokes are rebuilt from their key-down events alone, dropping recorded
                    // key-ups and delays. Modifiers are pressed first, each other key is pressed
                    // and released in turn, then the modifiers are released in reverse. For
                    // example, Ctrl down, Shift down, A down, A up, Shift up, Ctrl up becomes Ctrl
                    // make, Shift make, A make, A break, Shift break, Ctrl break.
                    if (action.ActionType == Constant.Keystrokes)
                    {
                        Keystroke keystroke = (Keystroke)action;
                        events = new List<MacroEvent>();

                        List<ushort> modifierKeys = new List<ushort>();
                        List<ushort> commonKeys = new List<ushort>();
                        foreach (MacroEvent singleEvent in keystroke.Events)
                        {
                            // Bit 0 of Flags marks a key-up, so only key-down keyboard events are
                            // collected; a key recorded down twice is pressed and released twice.
                            if (singleEvent.Type == Constant.KeyboardMacroEvent && (((KeyboardEvent)singleEvent).Flags & 1) == 0)
                            {
                                if (isModifierKey(((KeyboardEvent)singleEvent).VirtualKey))
                                {
                                    modifierKeys.Add(((KeyboardEvent)singleEvent).VirtualKey);
                                }
                                else
                                {
                                    commonKeys.Add(((KeyboardEvent)singleEvent).VirtualKey);
                                }
                            }
                        }
                        foreach (ushort key in modifierKeys)
                        {
                            // Flags 0 builds a key-down and flags 1 a key-up, matching the bit
                            // test used when the records are encoded below.
                            var kbEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, (ushort)0, 0, "");
                            events.Add(kbEvent);
                        }
                        foreach (ushort key in commonKeys)
                        {
                            var kbEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, (ushort)0, 0, "");
                            events.Add(kbEvent);

                            kbEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, (ushort)1, 0, "");
                            events.Add(kbEvent);
                        }
                        // Reversing makes the last modifier pressed the first one released.
                        modifierKeys.Reverse();
                        foreach (ushort key in modifierKeys)
                        {
                            var kbEvent = new KeyboardEvent(Guid.Empty, key, 0, 0, (ushort)1, 0, "");
                            events.Add(kbEvent);
                        }
                    }
                    else if (action.ActionType == Constant.CommonMacro)
                    {
                        // Common macros keep their events as recorded, including timer events.
                        events = ((SOLRATRA.FX.Core.Macro.Macro)action).Events;
                    }

                    // Actions that are neither keystrokes nor common macros leave events null, so
                    // their MacroData carries no key records and no end record.
                    if (events != null)
                    {
                        foreach (MacroEvent singleEvent in events)
                        {
                            if (singleEvent.Type == Constant.TimerMacroEvent)
                            {
                                var timeSpanEvent = (TimeSpanEvent)singleEvent;
                                var macroKeyData = new MouseDevice.MacroKeyData();
                                data._macroKeyDataList.Add(macroKeyData);
                                macroKeyData.SetDelay(timeSpanEvent.Milliseconds);
                            }
                            else
                            {
                                // Every non-timer event is cast to KeyboardEvent; any other event
                                // type throws InvalidCastException before the list is stored or
                                // sent.
                                var keyboardEvent = (KeyboardEvent)singleEvent;
                                var macroKeyData = new MouseDevice.MacroKeyData();
                                data._macroKeyDataList.Add(macroKeyData);
                                if ((keyboardEvent.Flags & 1) == 0)
                                {
                                    macroKeyData.SetNormalKeyMake(keyboardEvent.VirtualKey);
                                }
                                else
                                {
                                    macroKeyData.SetNormalKeyBreak(keyboardEvent.VirtualKey);
                                }
                            }
                        }

                        // Each translated event list gets an end record, even when it has no
                        // events.
                        MouseDevice.MacroKeyData macroKeyDataEnd = new MouseDevice.MacroKeyData();
                        data._macroKeyDataList.Add(macroKeyDataEnd);
                        macroKeyDataEnd.SetEnd();
                    }
                }
            }

            // The stored list is replaced before sending, so it already reflects the new
            // assignment if SetMacroKey throws.
            lock (this)
            {
                _currentActionsPerKey = actionsPerKey;
            }
            // OrderBy is stable, so records with the same button id keep their list order.
            var sorted = macroDataList.OrderBy(m => m._buttonId).ToList();
            MouseDevice.SetMacroKey(_deviceManager, sorted);
        }

        /// <summary>
        /// Enum.IsDefined checks the raw value against the enum's named values and requires a value
        /// of the underlying ushort type, otherwise it throws ArgumentException.
        /// </summary>
        private static bool isModifierKey(ushort virtualKey)
        {
            return Enum.IsDefined(typeof(ModifierKeys), virtualKey);
        }
        #endregion
    }
}
