/*
 * Macro event for a key, whose Type is always Keyboard. It keeps the virtual key, message, scan
 * code, flags, extra value and key name exactly as passed, all fixed at construction.
 */
using SOLRATRA.FX.Core.Constant;
using System;

namespace SOLRATRA.FX.Core.Macro
{
    public sealed class KeyboardEvent : MacroEvent
    {
        public override Guid ID { get; }
        public override MacroEventType Type { get; }
        public ushort VirtualKey { get; }
        public int Msg { get; }
        public short ScanCode { get; }
        public ushort Flags { get; }
        public int Extra { get; }
        public string KeyName { get; }

        public KeyboardEvent(Guid id, ushort virtualKey, int msg, short scanCode, ushort flags, int extra, string keyName)
        {
            ID = id;
            Type = MacroEventType.Keyboard;
            VirtualKey = virtualKey;
            Msg = msg;
            ScanCode = scanCode;
            Flags = flags;
            Extra = extra;
            KeyName = keyName;
        }
    }
}
