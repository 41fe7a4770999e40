/*
 * Encodes per-key actions as MouseDevice.MacroData packets and sends them to the mouse's first
 * profile. Start and SetKeyActions only enqueue onto the device manager's SynchronizedQueue; the
 * work runs in the processor callbacks the constructor registers. For each key with a default-mode
 * action, the key-actions processor builds one MacroData with a button function and repeat byte,
 * then adds a MacroKeyData for each press, release or delay and an end marker. It then stores the
 * list as the current actions under lock and sends the packets ordered by button id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;

namespace NorlaLia.Core.Device
{
    class MacroDevice
    {
        private DeviceManager _deviceManager;
        private Action<IList<ActionPerKey>> _setKeyActionsQueuer;
        private Action<InitializeInfo> _initializerQueuer;
        /// <summary>
        /// Written only by the key-actions processor after encoding and read through
        /// CurrentActionsPerKey; both take lock(this).
        /// </summary>
        private IList<ActionPerKey> _currentActionsPerKey;
        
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
            _deviceManager = deviceManager;
            _initializerQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<InitializeInfo>(initializerDuplicateEntryFinderCallBack, initializerEntryProcessorCallBack);
            _setKeyActionsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<IList<ActionPerKey>>(setKeyActionsDuplicateEntryFinderCallBack, setKeyActionsEntryProcessorCallBack);
        }

        public void Start()
		{
            // Start queues one empty InitializeInfo; its processor only waits 50 ms, so the wait
            // runs on the queue in order with the other entries.
            InitializeInfo initInfo = new InitializeInfo();
            _initializerQueuer(initInfo);
        }

        public void Stop()
		{
        }

        /// <summary>
        /// Returns Success as soon as the list is queued; encoding and sending happen later in
        /// setKeyActionsEntryProcessorCallBack.
        /// </summary>
        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal, int profileId)
		{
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

        /// <summary>
        /// Never a duplicate, so every initializer entry is processed.
        /// </summary>
        private bool initializerDuplicateEntryFinderCallBack(InitializeInfo initInfo, InitializeInfo[] initInfoArray, IEnumerable<object> allValues)
        {
            return false;
        }

        private void initializerEntryProcessorCallBack(InitializeInfo initializeInfo)
        {
            Thread.Sleep(50);
        }

        /// <summary>
        /// A key-action list is dropped whenever a newer one is still pending, so the newest is sent.
        /// </summary>
        private bool setKeyActionsDuplicateEntryFinderCallBack(IList<ActionPerKey> actionsPerKey, IList<ActionPerKey>[] actionsPerKeyToCompareArray, IEnumerable<object> allValues)
        {
            if (actionsPerKeyToCompareArray.Length > 0)
            {
                return true;
            }
            return false;
        }

        private void setKeyActionsEntryProcessorCallBack(IList<ActionPerKey> actionsPerKey)
        {
            List<MouseDevice.MacroData> packetDataBuilderList = new List<MouseDevice.MacroData>();

            foreach (ActionPerKey actionPerKey in actionsPerKey)
            {
                // Only the entry at mode index 0 is encoded; a key whose ActionPerMode is empty
                // gets no packet at all.
                const int INDEX_OF_DEFAULT_MODE = 0;
                if (actionPerKey.ActionPerMode.Count > INDEX_OF_DEFAULT_MODE)
                {
                    ActionPerMode actionPerMode = actionPerKey.ActionPerMode[INDEX_OF_DEFAULT_MODE];

                    byte buttonFunction = 0xFF; // Value 0xFF means that this button got a new macro set
                    byte repeatCount = 0x00;
                    byte macroType = 0x00;
                    byte ctrlModeFunctionType = 0x00;
                    byte redefinedKeyCode2 = 0x00;
                    KeyAction loadedAction = actionPerMode.Macro;

                    IList<MacroEvent> macroEvents = null;

                    // && binds tighter than ||, so the Guid test applies only to Custom. TextBlock
                    // always takes this branch.
                    if (loadedAction.ActionType == ActionType.TextBlock || loadedAction.ActionType == ActionType.Custom && loadedAction.ID == new Guid(MouseDevice.CustomActionDisableKeyGUID))
					{
                        buttonFunction = 0x00; //Control macro
                        if (loadedAction.ActionType == ActionType.TextBlock)// Text
                        {
                            TextBlock advancedText = (TextBlock)loadedAction;
                            // Repeat byte: WhilePressed sends 0xE0, Toggle 0xE1,
                            // RepeatXNumberOfTimes the count cut to a byte (300 becomes 44), and
                            // any other option 0x00. The Macro and Keystroke branches use the same
                            // mapping.
                            if (advancedText.RepeatOption == RepeatOption.WhilePressed)
                                repeatCount = 0xE0;
                            else if (advancedText.RepeatOption == RepeatOption.Toggle)
                                repeatCount = 0xE1;
                            else if (advancedText.RepeatOption == RepeatOption.RepeatXNumberOfTimes)
                                repeatCount = (byte)advancedText.MaxRepeatCount;
                            else
                                repeatCount = 0x00;
                        }
                    }
                    else if (loadedAction.ActionType == ActionType.Custom)
					{
                        // Custom actions whose ID matches none of these Guids keep buttonFunction =
                        // 0xFF and send no events.
                        if (loadedAction.ID == new Guid(MouseDevice.customActionSniperGUID))
                        {
                            buttonFunction = 0x44; // sniper
                        }
                        else if (loadedAction.ID == new Guid(MouseDevice.customActionLeftClickGUID))
                        {
                            buttonFunction = 0x40; //Control key is always 0x40
                            ctrlModeFunctionType = 0x01; //this byte is for Backlit control keys
                        }
                        else if (loadedAction.ID == new Guid(MouseDevice.customActionRightClickGUID))
                        {
                            buttonFunction = 0x40; //Control key is always 0x40
                            ctrlModeFunctionType = 0x02; //this byte is for Backlit control keys
                        }
                        else if (loadedAction.ID == new Guid(MouseDevice.customActionButton3GUID))
                        {
                            buttonFunction = 0x40; //Control key is always 0x40
                            ctrlModeFunctionType = 0x03; //this byte is for Backlit control keys
                        }
                        else if (loadedAction.ID == new Guid(MouseDevice.customActionButton4GUID))
                        {
                            buttonFunction = 0x40; //Control key is always 0x40
                            ctrlModeFunctionType = 0x04; //this byte is for Backlit control keys
                        }
                        else if (loadedAction.ID == new Guid(MouseDevice.customActionButton5GUID))
                        {
                            buttonFunction = 0x40; //Control key is always 0x40
                            ctrlModeFunctionType = 0x05; //this byte is for Backlit control keys
                        }
                    }
                    else if (loadedAction.ActionType == ActionType.Macro)
                    {
						SOLRATRA.FX.Core.Macro.Macro macro = (SOLRATRA.FX.Core.Macro.Macro)loadedAction;
                        if (macro.RepeatOption == RepeatOption.WhilePressed)
                            repeatCount = 0xE0;
                        else if (macro.RepeatOption == RepeatOption.Toggle)
                            repeatCount = 0xE1;
                        else if (macro.RepeatOption == RepeatOption.RepeatXNumberOfTimes)
                            repeatCount = (byte)macro.MaxRepeatCount;
                        else
                            repeatCount = 0x00;

                        // A recorded macro's events are sent as they are, in their own order.
                        macroEvents = macro.Events;

                        buttonFunction = 0x29;
                    }
                    else if (loadedAction.ActionType == ActionType.Keystroke)
                    {
                        buttonFunction = 0x29;

                        Keystroke keystroke = (Keystroke)loadedAction;

                        if (keystroke.RepeatOption == RepeatOption.WhilePressed)
                            repeatCount = 0xE0;
                        else if (keystroke.RepeatOption == RepeatOption.Toggle)
                            repeatCount = 0xE1;
                        else if (keystroke.RepeatOption == RepeatOption.RepeatXNumberOfTimes)
                            repeatCount = (byte)keystroke.MaxRepeatCount;
                        else
                            repeatCount = 0x00;

                        // A keystroke is rebuilt as one chord: modifier presses in event order, a
                        // press and a release for each other key, then modifier releases in
                        // reverse order, then a delay. Ctrl, Shift, A gives Ctrl down, Shift down,
                        // A down, A up, Shift up, Ctrl up, delay. Events that are not keyboard
                        // events are left out.
                        Keystroke macro = (Keystroke)loadedAction;

                        macroEvents = new List<MacroEvent>();
                        List<ushort> modifierKeys = new List<ushort>();
                        List<ushort> normalKeys = new List<ushort>();

                        foreach (var macroEvent in macro.Events)
                        {
                            if (macroEvent.Type == MacroEventType.Keyboard)
                            {
                                if (MouseDevice.IsKeyStrokeModifierKey(((KeyboardEvent)macroEvent).VirtualKey))
                                    modifierKeys.Add(((KeyboardEvent)macroEvent).VirtualKey);
                                else
                                    normalKeys.Add(((KeyboardEvent)macroEvent).VirtualKey);
                            }
                        }

                        foreach (var modKey in modifierKeys)
                        {
                            // Flags 0 marks a press; 1 marks a release, which the encoding loop
                            // below reads from bit 0.
                            KeyboardEvent evt = new KeyboardEvent(Guid.Empty, modKey, 0/*char*/, 0/*scancode*/, 0/*flags*/, 0/*time*/, ""/*context*/);
                            macroEvents.Add(evt);
                        }

                        foreach (var nrmKey in normalKeys)
                        {
                            KeyboardEvent evt = new KeyboardEvent(Guid.Empty, nrmKey, 0/*char*/, 0/*scancode*/, 0/*flags*/, 0/*time*/, ""/*context*/);
                            macroEvents.Add(evt);
                            evt = new KeyboardEvent(Guid.Empty, nrmKey, 0/*char*/, 0/*scancode*/, 1/*flags*/, 0/*time*/, ""/*context*/);
                            macroEvents.Add(evt);
                        }

                        modifierKeys.Reverse();
                        foreach (var modKey in modifierKeys)
                        {
                            KeyboardEvent evt = new KeyboardEvent(Guid.Empty, modKey, 0/*char*/, 0/*scancode*/, 1/*flags*/, 0/*time*/, ""/*context*/);
                            macroEvents.Add(evt);
                        }

                        double delay = macro.Delay;
                        // A keystroke delay of 0 is replaced by 250, which is later sent in
                        // milliseconds.
                        if (macro.Delay == 0)
                        {
                            delay = 250;
                        }

                        TimeSpanEvent evtDelay = new TimeSpanEvent(Guid.Empty, delay);
                        macroEvents.Add(evtDelay);
                    }

                    // KeyID is cut to a byte and becomes the button id that the final sort uses.
                    MouseDevice.MacroData macroData = new MouseDevice.MacroData((byte)actionPerKey.KeyID, buttonFunction, repeatCount, macroType, ctrlModeFunctionType,redefinedKeyCode2);

                    packetDataBuilderList.Add(macroData);

                    if (macroEvents != null)
                    {
                        foreach (MacroEvent macroEvent in macroEvents)
                        {
                            if (macroEvent.Type == MacroEventType.TimeSpan)
                            {
                                var timeSpanEvent = (TimeSpanEvent)macroEvent;

                                MouseDevice.MacroKeyData key = new MouseDevice.MacroKeyData();
                                macroData._macroKeyDataList.Add(key);
                                key.SetDelay(timeSpanEvent.Milliseconds);
                            }
                            else
                            {
                                // Every event that is not a TimeSpan is treated as a
                                // KeyboardEvent; the cast throws InvalidCastException for any
                                // other event type.
                                var keyEvent = (KeyboardEvent)macroEvent;

                                MouseDevice.MacroKeyData key = new MouseDevice.MacroKeyData();
                                macroData._macroKeyDataList.Add(key);

								// Bit 0 of Flags chooses the release record; a clear bit means a
								// press.
								if ((keyEvent.Flags & 1) == 0)
									key.SetNormalKeyMake((ushort)keyEvent.VirtualKey);
								else
									key.SetNormalKeyBreak((ushort)keyEvent.VirtualKey);
							}
                        }

                        {
                            // The end record is appended after the last event only for keys that
                            // had an event list.
                            MouseDevice.MacroKeyData key = new MouseDevice.MacroKeyData();
                            macroData._macroKeyDataList.Add(key);
                            key.SetEnd();
                        }
                    }
                }
            }

            lock (this)
            {
                // The stored list is the caller's own object, not a copy of it.
                _currentActionsPerKey = actionsPerKey;
            }

            // Packets are sorted by _buttonId ascending, whatever order the keys arrived in;
            // OrderBy keeps the input order for equal ids.
            List <MouseDevice.MacroData> macroDataList = packetDataBuilderList.OrderBy(m => m._buttonId).ToList();
			MouseDevice.SetMacroKey(_deviceManager, MouseDevice.ProfileNo.Profile_1, macroDataList);
        }

        /// <summary>
        /// An empty type whose only role is to give the initializer callbacks a queue type of their
        /// own.
        /// </summary>
        internal class InitializeInfo
		{
        }
    }
}
