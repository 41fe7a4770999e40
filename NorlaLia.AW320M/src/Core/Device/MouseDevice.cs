/*
 * Builds 65-byte HID reports for a mouse, sends them through the device manager's HidHelper and
 * turns the 65-byte replies into structs, enums and flags. Most device methods follow one path:
 * createCommon lays down report id 0, the command, the sub-command and a length byte, and the
 * method appends its payload. finlizeCommon then zero-pads the report, and a sendHid overload
 * writes it and reads until a reply echoes the command and sub-command, retrying up to maxRetries
 * times. Macros flow from MacroData through ConvertMacroDataToMouseMacroKeyData into 6-byte
 * KeyActionData records. WriteMacroData sends those records page by page, and SetMacroKey then
 * binds buttons with SetButton and commits with SaveMacroDataToMemory. Commands take _deviceLock
 * around their exchange, and callers can hold it across several commands with LockDevice and
 * UnLockDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia.Core.Common;
using NorlaLia.Core.HidHelperUtility;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using LoggerUtility;

#pragma warning disable 108
namespace NorlaLia.Core.Device
{
    internal static class MouseDevice
    {
        /// <summary>
        /// Number of write attempts in each sendHid call, shared by both overloads. The field is
        /// public and mutable, so changing it affects every later command. At 0 or below, sendHid
        /// writes nothing and returns false.
        /// </summary>
        public static int maxRetries = 6;

        /// <summary>
        /// Every use goes through ?., so a null instance from the factory only silences logging and
        /// never throws.
        /// </summary>
        private static readonly ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;

        /// <summary>
        /// Guards each write-then-read exchange so that the reply a thread reads belongs to the
        /// command that thread wrote. It is a Monitor lock and therefore reentrant: SetLEDAnimation
        /// calls SaveLEDAnimation, and GetMacroDataTable calls GetMacroSlotData, while already
        /// holding it. LockDevice and UnLockDevice expose the same object to callers.
        /// </summary>
        private static object _deviceLock = new object();
        /// <summary>
        /// Taken by SetMacroKey around the handling of each MacroData entry, on top of the
        /// _deviceLock that the individual commands take.
        /// </summary>
        private static object _macroLock = new object();

        /// <summary>
        /// Slot count of MacroDataTable. getUsedSlotsInfo also accepts only values 1 to 40 from the
        /// index table as slot numbers.
        /// </summary>
        public const byte TotalNumberOfMacroKeySlots = 40;
        /// <summary>
        /// Rows (pages) per slot. ConvertMacroDataToMouseMacroKeyData caps a macro at 200 records,
        /// and WriteMacroData adds one header record. That gives 201 / 10 + 1 = 21 pages, which is
        /// exactly this count.
        /// </summary>
        public const int MaxMacroKeyDataRowCount = 21;
        /// <summary>
        /// ConvertMacroDataToMouseMacroKeyData stops when its output reaches 199 records and then
        /// appends one all-released record, so a converted macro never exceeds 200 records.
        /// </summary>
        public const int MaxKeyActionsCount = 200;
        /// <summary>
        /// Added to a slot to form the sub-command or index byte. GetMacroSlotData adds it to a
        /// zero-based index, so index 2 gives 0x22. WriteMacroData adds it to a one-based slot
        /// minus one, so slot 3 gives 0x22. The two callers therefore count slots differently.
        /// </summary>
        public const byte slotNumberOffset = 0x20;                                          // Slot 1
        /// <summary>
        /// Bytes per KeyActionData record, matching that struct's Size = 6. WriteMacroData uses it
        /// for the header's total size and for each page's data length.
        /// </summary>
        public const byte sizeOfKeyAction = 6;
        /// <summary>
        /// Ten 6-byte records fill the 60 bytes that follow the five header bytes of a 65-byte
        /// MacroKeySlotDataRow.
        /// </summary>
        public const byte totalNumberOfKeyActionsPerRow = 10;
        public static int maximumNumberOfProfilesSupported = 5;

        public const string CustomActionDisableKeyGUID = "{2822A1FD-C63D-45AC-B7BD-BC4C0477C159}";
        public const string customActionSniperGUID = "{C2572AE1-A383-4CB5-9EFB-C673309D7495}";
        public const string customActionLeftClickGUID = "{8BA8E175-234B-4724-A91B-07CD5DC374EB}";
        public const string customActionRightClickGUID = "{E9173E4C-5BD3-4086-8EF2-C00487C981C9}";
        public const string customActionButton3GUID = "{75F21A7E-55D4-4A8C-A0D9-C799D7F15B17}";
        public const string customActionButton4GUID = "{13F734D4-3E37-4216-9102-3027B321DF5C}";
        public const string customActionButton5GUID = "{5A6A1345-E3C0-414E-BFEA-056053BA6952}";

        public const int batteryCheckTimer = 5;

        #region Structures

#pragma warning disable 169

        /// <summary>
        /// Mirrors a whole 65-byte reply to the index-table read (command 0xC0, sub-command 0x02),
        /// so unmarshalling the reply puts reply byte 5 into _mouseInfoData[0]. Five header bytes
        /// plus 30 one-byte entries take 35 bytes, and Size = 65 pads the struct to the report
        /// length. SetMacroKey treats entry n - 1 as the assignment of button n.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 65)]
        public struct MacroKeyMapIndexDataRow
        {
            /// <summary>
            /// Reply header. commonStatus has already checked that bytes 1 and 2 echo the command
            /// and sub-command, so these fields hold the report id and those two echoes.
            /// </summary>
            public byte _reportId;
            public byte _commandId;
            public byte _indexId;
            public byte _reserved1;
            public byte _reserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public MouseMacroButtonInfo[] _mouseInfoData;
        }

        /// <summary>
        /// One-byte struct, so that a ByValArray of it marshals as consecutive raw bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 1)]
        public struct MouseMacroButtonInfo
        {
            public byte _data1;
        }

        /// <summary>
        /// One page of a macro slot, as sent or read in a single report: five header bytes and ten
        /// 6-byte records add up to Size = 65. WriteMacroData leaves _reportId at 0 and sets the
        /// other header fields for each page.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 65)]
        public struct MacroKeySlotDataRow
        {
            public byte _reportId;
            public byte _commandId;
            public byte _macroKeySlotIndexId;
            /// <summary>
            /// Bytes of record data in this page, six per record; a last page holding 5 records
            /// carries 30.
            /// </summary>
            public byte _totalDataLengthInPage;
            /// <summary>
            /// Zero-based page index within the slot.
            /// </summary>
            public byte _pageNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public KeyActionData[] _keyData;
        }

        /// <summary>
        /// One 6-byte macro record whose bytes are read differently depending on its role, hence
        /// the explicit overlapping offsets. A slot's first record is a header: byte 0 holds the
        /// record count and bytes 2 to 5 hold the total byte size as a uint. Every later record
        /// carries its type in byte 0, a type-dependent byte 1, key codes in bytes 2 and 3, and a
        /// delay split over bytes 4 and 5.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Ansi, Pack = 1, Size = 6)]
        public struct KeyActionData
        {
            [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
            public byte _totalNumOfKeyActions;
            /// <summary>
            /// Shares byte 0 with _totalNumOfKeyActions. Which of the two is meant depends only on
            /// whether the record is the first one in its slot.
            /// </summary>
            [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
            public MouseMacroKeyDataType _type;
            [FieldOffset(1)]
            public byte _dummy;
            /// <summary>
            /// used with MouseMacroKeyDataType.Mouse
            /// </summary>
            [FieldOffset(1)]
            public byte _buttonData;
            /// <summary>
            /// used with MouseMacroKeyDataType.Keyboard
            /// </summary>
            [FieldOffset(1)]
            public byte _modifyKeyBitmap;
            /// <summary>
            /// used with MouseMacroKeyDataType.Consumer
            /// </summary>
            [FieldOffset(1)]
            public byte _consumerkeyLowByte;
            /// <summary>
            /// Spans offsets 2 to 5, so it overlaps _keyCode1, _keyCode2, _delay0 and _delay1. It
            /// is set only on the header record that WriteMacroData inserts.
            /// </summary>
            [FieldOffset(2)]
            public uint _totalSizeOfkeyActions;
            /// <summary>
            /// used with MouseMacroKeyDataType.Keyboard
            /// </summary>
            [FieldOffset(2)]
            public byte _keyCode1;
            /// <summary>
            /// used with MouseMacroKeyDataType.Consumer
            /// </summary>
            [FieldOffset(2)]
            public byte _consumerkeyHighByte;    // HighByte
            /// <summary>
            /// used with MouseMacroKeyDataType.Keyboard
            /// </summary>
            [FieldOffset(3)]
            public byte _keyCode2;
            /// <summary>
            /// Low byte of the delay, with _delay1 as the high byte, the same split SetDelay makes:
            /// 300 becomes 0x2C then 0x01.
            /// </summary>
            [FieldOffset(4)]
            public byte _delay0;
            [FieldOffset(5)]
            public byte _delay1;
        }

        public enum MacroMode : byte
        {
            Toggle = 0xE1,
            Pressed = 0xE0,
            NoRepeat = 0x00,
            UNDEFINED = 0xFF
        };

        private enum BacklitType : byte
        {
            Static = 0x00,
            KeyPress = 0x01            // Reactive in Windows
        };

        public enum DpiNo : byte
        {
            Dpi_1 = 0,
            Dpi_2 = 1,
            Dpi_3 = 2,
            Dpi_4 = 3,
            Dpi_5 = 4
        };

        public enum BacklitColor : byte
        {
            Off = 0x00,
            Single = 0x01,
            TwoColor = 0x02,
            ThreeColor = 0x03,
            Rainbow = 0x04
        };

        /// <summary>
        /// SetAnimation sends the numeric value as the animation id. It also uses the mode to
        /// decide which colours, and whether the tempo, go with it.
        /// </summary>
        public enum BacklitMode : byte
        {
            Off = 0x00,
            Color = 0x01,
            Breathing = 0x02,
            Morphing = 0x03,
            Spectrum = 0x04,
            Pulse = 0x05,
            ColorWave = 0x06,
            StaticDefaultBlue = 0x07
        };

        /// <summary>
        /// Sent as the tempo byte by SetAnimation, only for the modes that take a tempo.
        /// </summary>
        public enum BacklitTempo : byte
        {
            High = 0x02,
            Medium = 0x01,
            Low = 0x00
        };

        public enum BacklitDuration : byte
        {
            Unlimited = 0x00,
            Low = 0x03,
            Medium = 0x05,
            High = 0x08
        };

        /// <summary>
        /// Sent as a single byte by SetCurrentProfileNumber. getUsedSlotsInfo walks the values 0 to
        /// 5, Default included.
        /// </summary>
        public enum ProfileNo : byte
        {
            Default = 0x00,
            Profile_1 = 0x01,
            Profile_2 = 0x02,
            Profile_3 = 0x03,
            Profile_4 = 0x04,
            Profile_5 = 0x05
        };

        public enum ReportRate : byte
        {
            MS_1 = 0x00,
            MS_2 = 0x01,
            MS_3 = 0x02,
            MS_4 = 0x03
        }

        public enum SleepTimer : byte
        {
            Disable = 0x00,
            Mins_10 = 0x01,
            Mins_15 = 0x02,
            Mins_30 = 0x03,
            Mins_45 = 0x04,
            Mins_60 = 0x05,
            Mins_90 = 0x06
        }


        /// <summary>
        /// getCalibrationStatus casts reply byte 5 straight to this type, so any byte other than
        /// 0x01 ends SensorCalibration's polling loop.
        /// </summary>
        public enum MouseCalibrationStatus : byte
        {
            Finished = 0x00,
            Running = 0x01,
            Timeout = 0x02,
            Fail = 0x03
        }

        public enum MouseSkuColor : byte
        {
            NotSupported = 0xFF,
            Dark_Gray = 0x00,
            White = 0x01
        }


        /// <summary>
        /// Filled from reply bytes 5 to 64, which GetDeviceInformation copies to the front of a
        /// 65-byte buffer before unmarshalling. Field n therefore comes from reply byte n + 5:
        /// _fwVerByte0 from byte 5, _currentProfileNo from byte 11, and _skucolor, the 25th field,
        /// from byte 29.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 65)]
        public struct MouseDeviceInfo
        {
            public byte _fwVerByte0;
            public byte _fwVerByte1;
            public byte _fwVerByte2;
            public byte _fwVerByte3;
            public byte _productId1;
            public byte _productId2;
            public byte _currentProfileNo;
            public byte _currentReportRate;
            public byte _sensorSnap;
            public byte _currentDPILevel;
            public byte _dpiLevel1;
            public byte _dpiLevel2;
            public byte _dpiLevel3;
            public byte _dpiLevel4;
            public byte _dpiLevel5;
            public byte _currentLODSetting;
            public byte _rfMouseFWVerByte0;
            public byte _rfMouseFWVerByte1;
            public byte _rfMouseFWVerByte2;
            public byte _rfMouseFWVerByte3;
            public byte _rfDongleFWVerByte0;
            public byte _rfDongleFWVerByte1;
            public byte _rfDongleFWVerByte2;
            public byte _rfDongleFWVerByte3;
            public byte _skucolor;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 60)]
        public struct MacroKeyNameInfo
        {
            public byte _macroSlotNumber;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 _languageIdString;
            public byte _stringLength;
            public byte[] _macrokeyName;
        }

#pragma warning restore 169

        #endregion

        #region Helpers

        /// <summary>
        /// Takes bits 16 to 23 as red, 8 to 15 as green and 0 to 7 as blue, dropping the alpha
        /// byte: 0xFF336699 yields 0x33, 0x66 and 0x99.
        /// </summary>
        private static void convertARGBToRGBByte(uint color, out byte r, out byte g, out byte b)
        {
            r = (byte)((color & 0x00ff0000) >> 16);
            g = (byte)((color & 0x0000ff00) >> 08);
            b = (byte)((color & 0x000000ff) >> 00);
        }

        #endregion
        /// <summary>
        /// Codes from 224 to 231 that mark a macro entry as a modifier. IsModifierKey tests
        /// membership with Enum.IsDefined, and GetModiferBit turns a code into its bitmap bit.
        /// Several names share a value (Shift and LeftShift are both 225), so either name matches
        /// the same byte.
        /// </summary>
        private enum ModifierKeys : ushort
        {
            /// <summary>
            /// SHIFT key.
            /// </summary>
            Shift            = 225,

            /// <summary>
            /// CTRL key.
            /// </summary>
            Control          = 224,

            /// <summary>
            /// ALT key.
            /// </summary>
            Menu             = 226,

            /// <summary>
            /// Left Windows key.
            /// </summary>
            LeftWindows = 227,   //0x5B
            RightWindows = 231,  //0x5C
            LeftShift = 225,     //0xA0
            RightShift = 229,    //0xA1
            LeftControl = 224,   //0xA2
            RightControl = 228,  //0xA3
            LeftMenu = 226,      //0xA4
            RightMenu = 230,      //0xA5
        }

        /// <summary>
        /// Checked only by IsKeyStrokeModifierKey. Unlike ModifierKeys, these values play no part
        /// in the bitmap conversion.
        /// </summary>
        private enum KeyStrokeModifierKeys : ushort
        {
            /// <summary>
            /// SHIFT key.
            /// </summary>
            Shift = 0x10,

            /// <summary>
            /// CTRL key.
            /// </summary>
            Control = 0x11,

            /// <summary>
            /// ALT key.
            /// </summary>
            Menu = 0x12,

            //
            // Summary:
            //     Left Windows key.
            LeftWindows = 0x5B,
            //
            // Summary:
            //     Right Windows key.
            RightWindows = 0x5C,
            //
            // Summary:
            //     Left SHIFT key.
            LeftShift = 0xA0,
            //
            // Summary:
            //     Right SHIFT key.
            RightShift = 0xA1,
            //
            // Summary:
            //     Left CTRL key.
            LeftControl = 0xA2,
            //
            // Summary:
            //     Right CTRL key.
            RightControl = 0xA3,
            //
            // Summary:
            //     Left ALT key.
            LeftMenu = 0xA4,
            //
            // Summary:
            //     Right ALT key.
            RightMenu = 0xA5,
        }

        /// <summary>
        /// One bit per modifier in a keyboard record's _modifyKeyBitmap. Holding Control (224) and
        /// then Shift (225) ORs 0x01 and 0x02 into 0x03.
        /// </summary>
        private enum ModifierBitMap : ushort
        {
            LeftControl = 0x01,
            LeftShift = 0x02,
            LeftMenu = 0x04,
            LeftWindows = 0x08,
            RightControl = 0x10,
            RightShift = 0x20,
            RightMenu = 0x40,
            RightWindows = 0x80
        }

        /// <summary>
        /// Reference wrapper around the struct. The constructor leaves _mouseInfoData null, so the
        /// array exists only after GetKeyMapIndexTable has unmarshalled a reply into it.
        /// </summary>
        public class MacroKeyMapIndexDataTable
        {
            public MacroKeyMapIndexDataRow _macrokeyMapIndexDataRow;
            public MacroKeyMapIndexDataTable()
            {
                _macrokeyMapIndexDataRow = new MacroKeyMapIndexDataRow();
            }
        }

        /// <summary>
        /// Sent as the function byte of SetButton. IsMacroKey counts 0x01 to 0x29 as macro slots,
        /// so Macro (0x29) falls inside that range, while Disabled and the values from 0x40 up lie
        /// outside it.
        /// </summary>
        public enum MouseButtonFunction : byte
        {
            Disabled = 0x00,
            Macro = 0x29,
            RedfinedKey = 0x40,
            Change_Profile = 0x41,
            DpiUp = 0x42,
            DpiDown = 0x43,
            Sniper = 0x44,
            Fn1_key = 0x45,
            Fn2_key = 0x46,
            Default = 0xff
        }

        /// <summary>
        /// SetMacroKey casts a button id to this type to pick a macro slot. Not_used and
        /// Fn1LeftButton get no slot, so a macro for either of them is rejected.
        /// </summary>
        public enum MouseButtonNames : byte
        {
            /// <summary>
            /// ----
            /// </summary>
            Not_used = 0x00,
            /// <summary>
            /// Left Button
            /// </summary>
            LeftButton = 0x01,
            /// <summary>
            /// Right Button
            /// </summary>
            RightButton = 0x02,
            /// <summary>
            /// Wheel Button
            /// </summary>
            WheelButton = 0x03,
            /// <summary>
            /// Side Button 1
            /// </summary>
            SideButton1 = 0x04,
            /// <summary>
            /// Side Button 2
            /// </summary>
            SideButton2 = 0x05,
            /// <summary>
            /// Extra Button 1
            /// </summary>
            ExtraButton1 = 0x06,
            /// <summary>
            /// Extra Button 2
            /// </summary>
            ExtraButton2 = 0x07,
            /// <summary>
            /// Extra Button 3
            /// </summary>
            ExtraButton3 = 0x08,
            /// <summary>
            /// Dpi Up
            /// </summary>
            DpiUp = 0x09,
            /// <summary>
            /// Dpi Down
            /// </summary>
            DpiDown = 0x0A,
            /// <summary>
            /// Fn1 + Left Button
            /// </summary>
            Fn1LeftButton = 0x0B
        }

        /// <summary>
        /// Written to byte 0 of each non-header record. ConvertMacroDataToMouseMacroKeyData
        /// produces only Keyboard records.
        /// </summary>
        public enum MouseMacroKeyDataType : byte
        {
            /// <summary>
            /// Button
            /// </summary>
            Mouse = 0x00,
            /// <summary>
            /// Normal KeyCode + Hot Key + Modifier
            /// </summary>
            Keyboard = 0x01,
            /// <summary>
            /// Media Key
            /// </summary>
            Consumer = 0x02,
        }

        /// <summary>
        /// Allocates all 21 rows and their 10-record arrays up front, so rows and records can be
        /// indexed without null checks. WriteMacroData creates one slot per page and uses only the
        /// row for that page.
        /// </summary>
        public class MacroKeySlot
        {
            public bool _isSlotEmpty;
            public bool _isSlotInUse;
            public MacroKeySlotDataRow[] _macroSlotRows;
            public MacroKeySlot()
            {
                // Starts true. GetMacroDataTable overwrites it for the slots it reads.
                _isSlotEmpty = true;
                _isSlotInUse = false;
                _macroSlotRows = new MacroKeySlotDataRow[MaxMacroKeyDataRowCount];
                for (int i = 0; i < MaxMacroKeyDataRowCount; i++)
                {
                    _macroSlotRows[i]._keyData = new KeyActionData[totalNumberOfKeyActionsPerRow];
                }
            }
        }

        /// <summary>
        /// Macro Data Table to Save data from Device memory
        /// </summary>
        public class MacroDataTable
        {
            /// <summary>
            /// ODM has 40 slots
            /// </summary>
            public MacroKeySlot[] _macroSlots;
            /// <summary>
            /// Creates all 40 slots, each with its 21 rows, so a MacroDataTable needs no further
            /// set-up before it is indexed.
            /// </summary>
            public MacroDataTable()
            {
                _macroSlots = new MacroKeySlot[TotalNumberOfMacroKeySlots];
                for (int i = 0; i < TotalNumberOfMacroKeySlots; i++)
                {
                    _macroSlots[i] = new MacroKeySlot();
                }
            }
        }

        #region "DeviceUtil"

        /// <summary>
        /// Reads one page of a macro slot with command 0xC0. The out flag reports whether the slot
        /// holds data, judged from the reply's first record byte.
        /// </summary>
        public static bool GetMacroSlotData(DeviceManager deviceManager, out byte[] inData, byte slotIndex, byte pageIndex,out bool bSlotEmpty)
        {
            bool isSuccess = false;
            bSlotEmpty = true;

            inData = null;

            // The sub-command is the zero-based index plus 0x20, so slotIndex 2 requests 0x22. The
            // trailing 0x00 matches the index-4 byte that other requests add.
            IList<byte> buffer = createCommon((byte)0x04, (byte)0xc0, (byte)(slotIndex + slotNumberOffset));
            buffer.Add(0x00);
            var bytes = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                // sendHid accepts only a 65-byte reply that echoes 0xC0 and this sub-command. On
                // success inData is therefore a full report.
                isSuccess = (sendHid(deviceManager, bytes, out inData));
                if (isSuccess)
                {
                    if (inData != null && inData.Length == 65)
                    {
                        // Reply byte 5 is the first byte of the page's first record; on page 0
                        // that is the header's action count written by WriteMacroData. Values 0x00
                        // and 0xFF both count as empty.
                        if (inData[5] != 0x00 && inData[5] != 0xff)
                            bSlotEmpty = false;

                        logger?.WriteLine("GetMacroSlotData Slot Index " + slotIndex + " pageIndex = " + pageIndex + " Success -> " + ArrayExtention.ByteArrayToHexString(inData));
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetMacroSlotData inData Error -> ");
                    }
                }
            }

            return isSuccess;
        }
        /// <summary>
        /// Reads slots 0 to 4 page by page, 5 × 21 = 105 requests, and holds _deviceLock for the
        /// whole pass so no other command can interleave. The first failed read returns false and
        /// leaves the table only partly filled.
        /// </summary>
        public static bool GetMacroDataTable(DeviceManager deviceManager, out MacroDataTable macroDataTable)
        {
            macroDataTable = new MacroDataTable();
            lock (_deviceLock)
            {
                for (byte i = 0; i < 5; i++)
                {
                    logger?.WriteLine("===================== START SLOT " + i + " Data ======================================");
                    for (byte pageIndex = 0; pageIndex < MaxMacroKeyDataRowCount; pageIndex++)
                    {
                        byte[] inData;
                        bool bSlotEmptyOnInput;
                        if (GetMacroSlotData(deviceManager, out inData, i, pageIndex, out bSlotEmptyOnInput))
                        {
                            // The whole 65-byte reply is unmarshalled, so the row's header fields
                            // hold the echoed report header.
                            macroDataTable._macroSlots[i]._macroSlotRows[pageIndex] = ArrayExtention.ToStruct<MacroKeySlotDataRow>(inData);
                            // Overwritten on every page, so the slot's flag ends up as the result
                            // of the last page read for it.
                            macroDataTable._macroSlots[i]._isSlotEmpty = bSlotEmptyOnInput;
                        }
                        else
                            return false;
                    }
                    logger?.WriteLine("===================== END SLOT " + i + " Data ======================================");
                }
            }

            return true;
        }
        /// <summary>
        /// Rebuilds the destination row from the source row's marshalled bytes. Plain struct
        /// assignment would copy only the reference to _mouseInfoData, leaving both rows sharing
        /// one array.
        /// </summary>
        private static void copyMacroKeyMapIndexDataTable(MacroKeyMapIndexDataTable srcTable, out MacroKeyMapIndexDataTable destTable)
        {
            destTable = new MacroKeyMapIndexDataTable();
            var inBytes = ArrayExtention.ToByteArray<MacroKeyMapIndexDataRow>(srcTable._macrokeyMapIndexDataRow);
            destTable._macrokeyMapIndexDataRow = ArrayExtention.ToStruct<MacroKeyMapIndexDataRow>(inBytes);
        }
        /// <summary>
        /// Copies every row of every slot through its byte form. _isSlotEmpty and _isSlotInUse are
        /// not copied, so destination slots keep the constructor's true and false. The source must
        /// have at most 40 slots and 21 rows per slot, or the destination indexing throws.
        /// </summary>
        private static void copyMacroDataTable(MacroDataTable srcTable, out MacroDataTable destTable)
        {
            destTable = new MacroDataTable();
            for (int i = 0; i < srcTable._macroSlots.Length; i++)
            {
                for (int j = 0; j < srcTable._macroSlots[i]._macroSlotRows.Length; j++)
                {
                    var inBytes = ArrayExtention.ToByteArray<MacroKeySlotDataRow>(srcTable._macroSlots[i]._macroSlotRows[j]);
                    destTable._macroSlots[i]._macroSlotRows[j] = ArrayExtention.ToStruct<MacroKeySlotDataRow>(inBytes);
                }
            }
        }
        /// <summary>
        /// Reads the button index table with command 0xC0 and sub-command 0x02, with no payload.
        /// SetMacroKey and getUsedSlotsInfo send SetCurrentProfileNumber before this same request.
        /// </summary>
        public static bool GetKeyMapIndexTable(DeviceManager deviceManager, out MacroKeyMapIndexDataTable macrokeyMapIndexTable)
        {
            bool isSuccess = false;
            macrokeyMapIndexTable = new MacroKeyMapIndexDataTable();

            IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x02);
            buffer.Add(0x00);
            var bytes = finlizeCommon(buffer);
            lock (_deviceLock)
            {
                isSuccess = (sendHid(deviceManager, bytes, out byte[] inData));
                if (isSuccess)
                {
                    if (inData != null && inData.Length == 65)
                    {
                        // Unmarshals the whole report, header included, so _mouseInfoData[k] is
                        // reply byte 5 + k.
                        macrokeyMapIndexTable._macrokeyMapIndexDataRow = ArrayExtention.ToStruct<MacroKeyMapIndexDataRow>(inData);
                        logger?.WriteLine("GetKeyMapIndexTable Slot Index  Success -> " + ArrayExtention.ByteArrayToHexString(inData));
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetKeyMapIndexTable inData Error -> ");
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// One button's requested assignment. _buttonId is 1-based, because SetMacroKey indexes the
        /// table with _buttonId - 1. If _buttonFunction is in the macro range (1 to 0x29, see
        /// IsMacroKey), _macroKeyDataList is sent as a macro. Otherwise the function and the
        /// redefined-key bytes go to SetButton directly.
        /// </summary>
        public class MacroData
        {
            public byte _buttonId;
            public byte _buttonFunction;
            public byte _repeatMode;
            /// <summary>
            /// Starts as an empty list, so entries can be added right after construction. An empty
            /// list converts to no records, and WriteMacroData then sends only its header.
            /// </summary>
            public List<MacroKeyData> _macroKeyDataList = new List<MacroKeyData>();
            public byte _redefinedKeyType;
            public byte _redefinedKeyCode_1;
            public byte _redefinedKeyCode_2;

            public MacroData(byte buttonId, byte buttonFunction, byte repeatMode, byte redefinedKeyType = 0, byte redefinedKeyCode_1 = 0, byte redefinedKeyCode_2 = 0)
            {
                _buttonFunction = buttonFunction;
                _repeatMode = repeatMode;
                _buttonId = buttonId;
                _redefinedKeyType = redefinedKeyType;
                _redefinedKeyCode_1 = redefinedKeyCode_1;
                _redefinedKeyCode_2 = redefinedKeyCode_2;
            }
        }
        /// <summary>
        /// Each break code is its make code with 0x80 set. ConvertMacroDataToMouseMacroKeyData
        /// handles only NormalKeyMake, NormalKeyBreak, Delay and End; HotKey and MouseButton
        /// entries pass through it without producing records.
        /// </summary>
        public enum MacroKeyDataType : byte
        {
            NormalKeyMake = 0x01,
            NormalKeyBreak = 0x81,
            HotKeyMake = 0x02,
            HotKeyBreak = 0x82,
            MouseButtonMake = 0x03,
            MouseButtonBreak = 0x83,
            Delay = 0x0f,
            End = 0x00
        };

        public class MacroKeyData
        {
            [MarshalAs(UnmanagedType.U1)]
            public MacroKeyDataType _type;
            public byte _data0;
            public byte _data1;
            /// <summary>
            /// Rounds with Math.Round's default round-half-to-even rule and stores the 16-bit value
            /// low byte first. 1234.6 becomes 1235 = 0x04D3, so _data0 is 0xD3 and _data1 is 0x04;
            /// 2.5 rounds to 2.
            /// </summary>
            public void SetDelay(double delay)
            {
                _type = MacroKeyDataType.Delay;
                ushort uDelay = (ushort)Math.Round(delay);
                _data0 = (byte)(uDelay & 0xff);
                _data1 = (byte)((uDelay >> 8) & 0xff);
            }

            public void SetEnd()
            {
                _type = MacroKeyDataType.End;
                _data0 = 0;
                _data1 = 0;
            }
            /// <summary>
            /// A value whose low byte is one of the ModifierKeys codes (224 to 231) is stored
            /// unchanged. Any other value is looked up in WindowsVirtualKeyToHidTable by its full
            /// value, which throws for values above 255 because the table has 256 entries.
            /// </summary>
            public void SetNormalKeyMake(UInt16 virtualKey)
            {
                _type = MacroKeyDataType.NormalKeyMake;
                if (!IsModifierKey((byte)virtualKey))
                    _data0 = WindowsVirtualKeyToHidTable[virtualKey];
                else
                    _data0 = (byte)virtualKey;
                _data1 = 0;
            }
            /// <summary>
            /// Same translation as SetNormalKeyMake but under the break type 0x81. A make and its
            /// matching break therefore carry the same code, which lets the conversion pair them.
            /// </summary>
            public void SetNormalKeyBreak(UInt16 virtualKey)
            {
                _type = MacroKeyDataType.NormalKeyBreak;
                if (!IsModifierKey((byte)virtualKey))
                    _data0 = WindowsVirtualKeyToHidTable[virtualKey];
                else
                    _data0 = (byte)virtualKey;
                _data1 = 0;
            }
        }

        /// <summary>
        /// Convert a Macro Data to a list of KeyActions
        /// </summary>
        /// <param name="macroData"></param>
        /// <param name="mouseKeyActionList"></param>
        /// <returns></returns>
        public static bool ConvertMacroDataToMouseMacroKeyData(MacroData macroData, out IList<KeyActionData> mouseKeyActionList)
        {

            // Replays the entries as a running key state and emits one Keyboard record per make or
            // break. Each record is a full snapshot, up to two key codes plus the modifier bitmap,
            // copied from the previous record and then changed. A Delay adds no record; it
            // rewrites the delay of the latest one. Example: make 224, delay 50, make 0x04, delay
            // 30, break 0x04, break 224, End gives {mod 0x01, delay 50}, {key1 0x04, mod 0x01,
            // delay 30}, {key1 0, mod 0x01}, {mod 0}. The return value is always true.
            bool result = true;
            // Held-modifier bits accumulated across the whole list, including across the restarts
            // of the outer loop.
            byte modifiers = 0;
            int i = 0, j = 0;
            mouseKeyActionList = new List<KeyActionData>();
            var end = false;
            List<KeyActionData> localList = new List<KeyActionData>();
            // Set by a break, so that the next Delay, once applied, restarts the for loop at the
            // following entry. j, modifiers and both lists carry over, so the restart simply
            // resumes where it was.
            bool isLastBreak = false;
            // Start index for each pass of the for loop. i is declared outside the loop, so its
            // final value tells the while loop whether the list was read to the end.
            int ii = 0;
            while (!end)
            {
                for (i = ii; i < macroData._macroKeyDataList.Count; i++)
                {
                    var keyData = macroData._macroKeyDataList[i];

                    if (keyData._type == MacroKeyDataType.NormalKeyMake)
                    {
                        KeyActionData action = new KeyActionData();
                        action._type = MouseMacroKeyDataType.Keyboard;
                        action._delay0 = 0;
                        action._delay1 = 0;
                        // Modify key of previous key line 
                        if (j > 0)
                        {
                            // j counts the records emitted so far, so j - 1 is the latest one.
                            // Copying its keys and bitmap carries everything still held into the
                            // new record.
                            action._keyCode1 = localList[j - 1]._keyCode1;
                            action._keyCode2 = localList[j - 1]._keyCode2;
                            action._modifyKeyBitmap = localList[j - 1]._modifyKeyBitmap;
                        }
                        // A modifier only sets its bit. A plain key fills _keyCode1 if that is
                        // free, otherwise _keyCode2, so a third key held at the same time replaces
                        // the second.
                        if (IsModifierKey(keyData._data0))
                        {
                            // ORs the modifier's bit into the running set and gives the record the
                            // whole set, so modifiers pressed earlier stay marked.
                            modifiers |= (byte)GetModiferBit(keyData._data0);
                            action._modifyKeyBitmap = modifiers;
                        }
                        else if (action._keyCode1 == 0)
                        {
                            action._keyCode1 = keyData._data0;
                        }
                        else
                        {
                            action._keyCode2 = keyData._data0;
                        }

                        localList.Add(action);
                        mouseKeyActionList.Add(action);
                        j++;
                    }
                    else if (keyData._type == MacroKeyDataType.Delay)
                    {
                        // A Delay before any record exists is dropped, because there is nothing to
                        // attach it to.
                        if (j > 0)
                        {
                            KeyActionData action = new KeyActionData();
                            action._type = MouseMacroKeyDataType.Keyboard;
                            action._delay0 = keyData._data0;
                            action._delay1 = keyData._data1;
                            if (j > 0)
                            {
                                action._keyCode1 = localList[j - 1]._keyCode1;
                                action._keyCode2 = localList[j - 1]._keyCode2;
                                action._modifyKeyBitmap = localList[j - 1]._modifyKeyBitmap;
                                // List indexers return copies of the KeyActionData struct, so the
                                // delayed record replaces the old one by remove and insert, in
                                // both lists at the same position.
                                localList.RemoveAt(j - 1);
                                localList.Insert(j - 1, action);
                                mouseKeyActionList.RemoveAt(j - 1);
                                mouseKeyActionList.Insert(j - 1, action);
                            }
                        }
                        // Only the first Delay after a break restarts the loop. The flag is
                        // cleared here, so later delays just rewrite the latest record.
                        if (isLastBreak)
                        {
                            isLastBreak = false;
                            ii = i + 1;
                            break;
                        }
                    }
                    else if (keyData._type == MacroKeyDataType.NormalKeyBreak)
                    {
                        KeyActionData action = new KeyActionData();
                        isLastBreak = true;
                        action._type = MouseMacroKeyDataType.Keyboard;
                        action._delay0 = 0;
                        action._delay1 = 0;
                        if (j > 0)
                        {
                            action._keyCode1 = localList[j - 1]._keyCode1;
                            action._keyCode2 = localList[j - 1]._keyCode2;
                            action._modifyKeyBitmap = localList[j - 1]._modifyKeyBitmap;
                            // The released code is cleared from whichever key slot holds it, and a
                            // modifier release clears its bit. A break that matches neither
                            // changes nothing. A break with no earlier record (j = 0) emits a
                            // record with no keys and no modifiers.
                            if (keyData._data0 == localList[j - 1]._keyCode1)
                                action._keyCode1 = 0;
                            else if (keyData._data0 == localList[j - 1]._keyCode2)
                                action._keyCode2 = 0;
                            else if (IsModifierKey(keyData._data0))
                            {
                                var modifierValue = (byte)GetModiferBit(keyData._data0);
                                // Removes only this modifier's bit from the running set; other
                                // held modifiers keep theirs.
                                modifiers = (byte)(modifiers & ~modifierValue);
                                action._modifyKeyBitmap = modifiers;
                            }
                        }

                        localList.Add(action);
                        mouseKeyActionList.Add(action);
                        j++;
                    }
                    else if (keyData._type == MacroKeyDataType.End)
                    {
                        //if last line is not NormalKeyBreak,addNormalKeyBreak
                        if (j > 0 && localList[j - 1]._keyCode1 != 0)//add new line
                        {
                            // The test looks only at _keyCode1. A last record that still holds
                            // only _keyCode2, or only modifiers, gets no release record.
                            KeyActionData action = new KeyActionData();
                            action._type = MouseMacroKeyDataType.Keyboard;
                            action._delay0 = 0;
                            action._delay1 = 0;
                            action._keyCode1 = 0;
                            action._keyCode2 = 0;
                            action._modifyKeyBitmap = 0;
                            localList.Add(action);
                            mouseKeyActionList.Add(action);
                            j++;
                        }
                        // Marks the conversion as finished, but the for loop still runs on to the
                        // last entry, so entries after End are converted in the same pass.
                        end = true;
                    }

                    // Checked after every entry. When the list reaches 199 records, a final
                    // all-released record is appended to make 200, and conversion stops even if
                    // entries remain.
                    if (mouseKeyActionList.Count == MaxKeyActionsCount - 1)
                    {
                        KeyActionData action = new KeyActionData();
                        action._type = MouseMacroKeyDataType.Keyboard;
                        action._delay0 = 0;
                        action._delay1 = 0;
                        action._keyCode1 = 0;
                        action._keyCode2 = 0;
                        action._modifyKeyBitmap = 0;
                        localList.Add(action);
                        mouseKeyActionList.Add(action);
                        j++;
                        end = true;
                        break;
                    }
                }

                // A list read to its last entry ends the conversion, with or without an End entry.
                if (i >= macroData._macroKeyDataList.Count)
                {
                    end = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Enum.IsDefined requires a value of the enum's underlying type; UInt16 matches the ushort
        /// base. Returns true for 0x10 to 0x12, 0x5B, 0x5C and 0xA0 to 0xA5.
        /// </summary>
        public static bool IsKeyStrokeModifierKey(UInt16 virtualKey)
        {
            return Enum.IsDefined(typeof(KeyStrokeModifierKeys), virtualKey);
        }

        /// <summary>
        /// Same Enum.IsDefined test against ModifierKeys, true only for 224 to 231. Byte arguments
        /// widen to UInt16, so callers may pass a record byte directly.
        /// </summary>
        public static bool IsModifierKey(UInt16 virtualKey)
        {
            return Enum.IsDefined(typeof(ModifierKeys), virtualKey);
        }

        /// <summary>
        /// Accepts the inclusive range 1 to 0x29. 0 and everything from 0x2A up return false, so
        /// 0x29 counts as a macro function and 0x40 does not. SetMacroKey uses this test to choose
        /// between writing a macro and setting the function directly.
        /// </summary>
        public static bool IsMacroKey(byte keyCode)
        {
            bool isMacroKey = false;
            if (keyCode > 0 && keyCode <= 0x29/*keyboard total 41 Key*/)
            {
                isMacroKey = true;
            }
            return isMacroKey;
        }

        /// <summary>
        /// Parses two characters per byte as invariant-culture hex: "0A1F" gives {0x0A, 0x1F}. An
        /// odd trailing character is ignored ("0A1" gives {0x0A}). A non-hex pair throws
        /// FormatException, and a null string throws before the loop starts.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexString)
        {
            byte[] ByteArray = new byte[hexString.Length / 2];
            for (int index = 0; index < ByteArray.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                ByteArray[index] = byte.Parse(byteValue, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return ByteArray;
        }

        /// <summary>
        /// ModifierKeys names share values, so a case such as Control also matches the LeftControl
        /// code 224, and the codes 228 to 231 map to their own right-hand bits. Any other value
        /// yields 0, which leaves the bitmap unchanged whether it is ORed in or masked out.
        /// </summary>
        private static ModifierBitMap GetModiferBit(UInt16 modifierKey)
        {
            switch ((ModifierKeys)modifierKey)
            {
                case ModifierKeys.Control:
                    return ModifierBitMap.LeftControl;
                case ModifierKeys.Menu:
                    return ModifierBitMap.LeftMenu;
                case ModifierKeys.Shift:
                    return ModifierBitMap.LeftShift;
                case ModifierKeys.LeftWindows:
                    return ModifierBitMap.LeftWindows;
                case ModifierKeys.RightControl:
                    return ModifierBitMap.RightControl;
                case ModifierKeys.RightMenu:
                    return ModifierBitMap.RightMenu;
                case ModifierKeys.RightShift:
                    return ModifierBitMap.RightShift;
                case ModifierKeys.RightWindows:
                    return ModifierBitMap.RightWindows;
                default:
                    return (ModifierBitMap)0;
            }
        }

        #endregion

        #region M17

        /// <summary>
        /// Lays out report id 0, the command, the sub-command and then the length byte, even though
        /// length comes first in the signature. Callers add a 0x00 at index 4, so their payload
        /// starts at index 5, where replies carry their data too. The length counts payload bytes
        /// from index 5: seven in SetDpi, for example.
        /// </summary>
        private static IList<byte> createCommon(byte length, byte command, byte subCommand)
        {
            return new List<byte> { 0x00, command, subCommand, length };
        }

        /// <summary>
        /// Array.Resize zero-fills the tail up to 65 bytes. A list longer than 65 bytes would be
        /// cut to 65.
        /// </summary>
        private static byte[] finlizeCommon(IList<byte> data)
        {
            var common = data.ToArray();
            Array.Resize<byte>(ref common, 65);

            return common;
        }

        /// <summary>
        /// Writes [00 40 60 07 00 PPid-low PPid-high 00 01]. It shares its header and layout with
        /// SetDeviceInformation, where index 8 is bLightingFunction. SaveMacroDataToMemory uses the
        /// same header but fills indexes 9 to 11 instead.
        /// </summary>
        public static bool SaveLEDAnimation(DeviceManager deviceManager, ProfileNo profileNo = ProfileNo.Profile_1)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x07, (byte)0x40, (byte)0x60);
            buffer.Add(0x00);
            buffer.Add((byte)(deviceManager.PPid));
            buffer.Add((byte)(deviceManager.PPid >> 8));
            buffer.Add(0x00);
            buffer.Add(0x01); // SaveLEDAnimation
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// The payload after the index-4 zero is animation id, brightness, tempo and three RGB
        /// triples: 12 bytes, as the length byte says. Ints are cut to their low byte, so
        /// brightness 300 goes out as 44. With bSave, the save command follows within the same lock
        /// hold, so no other command can come between the two.
        /// </summary>
        public static bool SetLEDAnimation(DeviceManager deviceManager, int animationId, int brightness, int tempo, uint color1, uint color2, uint color3, bool bSave = false, ProfileNo profileNo = ProfileNo.Profile_1)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x0c, (byte)0x40, (byte)0x10);
            buffer.Add(0x00);
            buffer.Add((byte)animationId);
            buffer.Add((byte)brightness);
            buffer.Add((byte)tempo);
            byte r, g, b;
            convertARGBToRGBByte(color1, out r, out g, out b);
            buffer.Add(r);
            buffer.Add(g);
            buffer.Add(b);
            convertARGBToRGBByte(color2, out r, out g, out b);
            buffer.Add(r);
            buffer.Add(g);
            buffer.Add(b);
            convertARGBToRGBByte(color3, out r, out g, out b);
            buffer.Add(r);
            buffer.Add(g);
            buffer.Add(b);

            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
                if (isSuccess && bSave)
                    isSuccess = SaveLEDAnimation(deviceManager, profileNo);
            }

            return isSuccess;
        }

        /// <summary>
        /// This method would send data to mouse directly
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="brightness"></param>
        /// <param name="colors"></param>
        /// <param name="backlitColor"></param>
        /// <param name="backlitMode"></param>
        /// <param name="tempo"></param>
        /// <param name="duration"></param>
        /// <param name="bsave"></param>
        /// <param name="profileNo"></param>
        /// <returns></returns>
        public static bool SetAnimation(DeviceManager deviceManager, int brightness, uint[] colors, BacklitColor backlitColor, BacklitMode backlitMode, BacklitTempo tempo, BacklitDuration duration, bool bsave = false, ProfileNo profileNo = ProfileNo.Profile_1)
        {
            // Switches profile first and sends nothing more if that fails. Off, Color and
            // StaticDefaultBlue send colors[0] with tempo 0. Breathing, Morphing and Pulse need at
            // least three colours plus the tempo. Spectrum and ColorWave send no colours, so
            // colors is never read and may be null for them. A mode value outside the enum sends
            // no LED command and returns the profile result.
            bool isSuccess = SetCurrentProfileNumber(deviceManager, profileNo);

            if (isSuccess)
            {
                switch (backlitMode)
                {
                    case BacklitMode.Off:
                    case BacklitMode.Color:
                    case BacklitMode.StaticDefaultBlue:
                        isSuccess = SetLEDAnimation(deviceManager, (byte)backlitMode, brightness, 0, colors[0], 0, 0, bsave, profileNo);
                        break;
                    case BacklitMode.Breathing:
                    case BacklitMode.Morphing:
                    case BacklitMode.Pulse:
                        isSuccess = SetLEDAnimation(deviceManager, (byte)backlitMode, brightness, (byte)tempo, colors[0], colors[1], colors[2], bsave, profileNo);
                        break;
                    case BacklitMode.Spectrum:
                    case BacklitMode.ColorWave:
                        isSuccess = SetLEDAnimation(deviceManager, (byte)backlitMode, brightness, (byte)tempo, 0, 0, 0, bsave, profileNo);
                        break;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Sends [00 40 03 01 00 profile]. SetAnimation, SetMacroKey and getUsedSlotsInfo each send
        /// this before their own commands.
        /// </summary>
        public static bool SetCurrentProfileNumber(DeviceManager deviceManager, ProfileNo profileNo)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x01, (byte)0x40, (byte)0x03);
            buffer.Add(0x00);
            buffer.Add((byte)profileNo);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// Applies a complete button layout to one profile: it selects the profile, reads the index
        /// table and marks entries 0 to 9 as 0xFF. Each list entry is then either bound directly
        /// with SetButton, or converted, written into the slot matching its button id and bound to
        /// that slot; each is committed with SaveMacroDataToMemory. Buttons 1 to 10 still marked
        /// 0xFF afterwards are bound to function 0xFF. The result reflects only the last command
        /// sent, and if the table read fails, only the profile switch is sent.
        /// </summary>
        public static bool SetMacroKey(DeviceManager deviceManager, ProfileNo profileId, IList<MacroData> macroDataList)
        {
            var isSuccess = false;

            //Switch to new profile id and load keymap index table
            SetCurrentProfileNumber(deviceManager, profileId);
            if (GetKeyMapIndexTable(deviceManager, out MacroKeyMapIndexDataTable slotData))
            {
                // These 0xFF marks let the closing loop find buttons that the list did not
                // mention.
                for (byte i = 1; i < 11; i++)
                {
                    slotData._macrokeyMapIndexDataRow._mouseInfoData[i - 1]._data1 = 0xff;
                }
                foreach (MacroData macroData in macroDataList)
                {
                    logger?.WriteLine("SetMacroKey to FW -> macroData.buttonId : " + macroData._buttonId + ", macroData.buttonFunction = " + macroData._buttonFunction);
                    lock (_macroLock)
                    {
                        if (!IsMacroKey(macroData._buttonFunction))    // If not a Macro key, assign values and break
                        {
                            // _buttonId must be between 1 and 30 here, the range of
                            // _mouseInfoData; 0 makes the index -1 and throws.
                            slotData._macrokeyMapIndexDataRow._mouseInfoData[macroData._buttonId - 1]._data1 = macroData._buttonFunction;
                            logger?.WriteLine("SetMacroKey to FW -> NOT MACRO. Set button directly buttonId = " + macroData._buttonId);
                            // Changes during incorporation of GroupChange 5 Buttons
                            isSuccess = SetButton(deviceManager, macroData._buttonId, macroData._buttonFunction, macroData._repeatMode, macroData._redefinedKeyType, macroData._redefinedKeyCode_1, macroData._redefinedKeyCode_2);
                            // Overwrites SetButton's result, so only the save's outcome is kept.
                            // Slot 0 is passed because no macro slot is involved.
                            isSuccess = SaveMacroDataToMemory(deviceManager, true, 0, profileId);

                            continue;
                        }

                        if (ConvertMacroDataToMouseMacroKeyData(macroData, out IList<KeyActionData> keyActionList))
                        {
                            logger?.WriteLine("SetMacroKey to FW -> ConvertMacroKeyDataToMousekeyData Done successfully ");

                            #region Getting CAN out..
                            // For button ids 1 to 10, the slot number equals the id. Button 4's
                            // macro therefore goes to slot 4, which WriteMacroData turns into
                            // index byte 0x20 + 3 = 0x23.
                            byte slotNumberAvailable = 0;
                            switch ((MouseButtonNames)macroData._buttonId)
                            {
                                case MouseButtonNames.LeftButton:
                                    slotNumberAvailable = 0x01;
                                    break;
                                case MouseButtonNames.RightButton:
                                    slotNumberAvailable = 0x02;
                                    break;
                                case MouseButtonNames.WheelButton:
                                    slotNumberAvailable = 0x03;
                                    break;
                                case MouseButtonNames.SideButton1:
                                    slotNumberAvailable = 0x04;
                                    break;
                                case MouseButtonNames.SideButton2:
                                    slotNumberAvailable = 0x05;
                                    break;
                                case MouseButtonNames.ExtraButton1:
                                    slotNumberAvailable = 0x06;
                                    break;
                                case MouseButtonNames.ExtraButton2:
                                    slotNumberAvailable = 0x07;
                                    break;
                                case MouseButtonNames.ExtraButton3:
                                    slotNumberAvailable = 0x08;
                                    break;
                                case MouseButtonNames.DpiUp:
                                    slotNumberAvailable = 0x09;
                                    break;
                                case MouseButtonNames.DpiDown:
                                    slotNumberAvailable = 0x0a;
                                    break;
                                default:
                                    break;
                            }
                            #endregion Getting CAN out..

                            if (slotNumberAvailable != 0)
                            {
                                // keyActionList gains WriteMacroData's header record at index 0.
                                isSuccess = WriteMacroData(deviceManager, slotNumberAvailable, ref keyActionList);
                                // Recorded even when the write fails, so the closing loop leaves
                                // this button alone either way.
                                slotData._macrokeyMapIndexDataRow._mouseInfoData[macroData._buttonId - 1]._data1 = slotNumberAvailable;
                                if (isSuccess)
                                {
                                    logger?.WriteLine("SetMacroKey to FW -> WriteMacroData success for Slot Number = " + slotNumberAvailable);
                                    isSuccess = SetButton(deviceManager, macroData._buttonId, slotNumberAvailable, macroData._repeatMode);
                                    // The binding passes the slot number as the function byte,
                                    // inside the 1 to 0x29 range that IsMacroKey treats as macro
                                    // slots. Only the save's result survives into isSuccess.
                                    isSuccess = SaveMacroDataToMemory(deviceManager, true, slotNumberAvailable, profileId);
                                }
                                else
                                {
                                    logger?.WriteError("SetMacroKey to FW -> WriteMacroData FAILED for Slot Number = " + slotNumberAvailable);
                                }
                            }
                            else
                            {
                                logger?.WriteError("SetMacroKey: slotNumberAvailable == 0!!");
                                isSuccess = false;
                            }
                        }
                    }
                }
                // Any of buttons 1 to 10 still at 0xFF is bound to function 0xFF with repeat 0 and
                // saved with slot 0, so buttons left out of the list still receive a binding.
                for (byte i = 1; i < 11; i++)
                {
                    if(slotData._macrokeyMapIndexDataRow._mouseInfoData[i-1]._data1 == 0xff)
                    {
                        logger?.WriteLine("SetMacroKey to FW -> NOT MACRO. Set button directly buttonId = " + i);
                        isSuccess = SetButton(deviceManager, i, slotData._macrokeyMapIndexDataRow._mouseInfoData[i - 1]._data1, 0);
                        isSuccess = SaveMacroDataToMemory(deviceManager, true, 0, profileId);
                    }
                }
            }
            return isSuccess;
        }


        /// <summary>
        /// Inserts a header record, holding the action count N and the total size N × 6, at the
        /// front of the caller's list. It then sends the N + 1 records in pages of ten, with
        /// numOfPages = (N + 1) / 10 + 1. For N = 24 that is 25 records in 3 pages of 10, 10 and 5
        /// records, with lengths 60, 60 and 30. When N + 1 is a multiple of ten, e.g. N = 19, the
        /// third page carries 0 records and length 0. The result is the last page's send only.
        /// </summary>
        public static bool WriteMacroData(DeviceManager deviceManager, byte slotNumber, ref IList<KeyActionData> mouseKeyActionList)
        {
            bool isSuccess = false;
            uint lengthOfMacroData = (uint)(mouseKeyActionList.Count() * sizeOfKeyAction);
            byte totalNumOfActions = (byte)mouseKeyActionList.Count();
            byte noOfKeyActionsInPage = totalNumberOfKeyActionsPerRow;
            int numOfPages = 0;
            KeyActionData firstRowKeyActions;


            //
            // Total Number of Key Actions = 1st three lines size
            //
            firstRowKeyActions = new KeyActionData();
            firstRowKeyActions._totalNumOfKeyActions = totalNumOfActions;
            firstRowKeyActions._dummy = 0;
            // The total byte size leaves out the header itself: 24 records give 144.
            firstRowKeyActions._totalSizeOfkeyActions = lengthOfMacroData;

            // The count must be taken before this insert, or the header would count itself.
            mouseKeyActionList.Insert(0, firstRowKeyActions);

            totalNumOfActions = (byte)mouseKeyActionList.Count();
            byte j = 0;
            byte index = 0;
            // The conversion cap allows at most 201 records, which gives 201 / 10 + 1 = 21 pages,
            // so index never passes the 21 rows of a MacroKeySlot.
            numOfPages = (totalNumOfActions / totalNumberOfKeyActionsPerRow) + 1;

            if (totalNumOfActions < totalNumberOfKeyActionsPerRow)
            {
                noOfKeyActionsInPage = totalNumOfActions;
            }
            else
            {
                noOfKeyActionsInPage = totalNumberOfKeyActionsPerRow;
            }

            // Data length of the first page: 4 records give 24, a full page gives 60.
            var totalDataLengthInPage = (byte)(noOfKeyActionsInPage * sizeOfKeyAction);

            while (numOfPages > 0)	// Select no of pages to send based on no of key action to write
            {
                // A fresh slot for each page. Only row [index] is filled, so the row used always
                // matches the page number.
                var keySlot = new MacroKeySlot();

                keySlot._macroSlotRows[index]._commandId = 0x40;                                            // Report id will be set by Sublayer
                // Converts a one-based slot to its index byte: slot 1 gives 0x20, slot 10 gives
                // 0x29.
                keySlot._macroSlotRows[index]._macroKeySlotIndexId = (byte)(slotNumberOffset + (slotNumber - 1));           // 0x20; Index Id is same for all the 21 lines
                keySlot._macroSlotRows[index]._totalDataLengthInPage = totalDataLengthInPage;               // This varies for last line
                keySlot._macroSlotRows[index]._pageNumber = index;  // This varies into 0,1,2...
                for (byte i = 0; i < noOfKeyActionsInPage; i++)
                {
                    keySlot._macroSlotRows[index]._keyData[i] = mouseKeyActionList[j++];
                }

                // The row is sent in its full 65-byte marshalled form, with report id 0 first.
                var inBytes = ArrayExtention.ToByteArray<MacroKeySlotDataRow>(keySlot._macroSlotRows[index]);

                lock (_deviceLock)
                {
                    isSuccess = sendHid(deviceManager, inBytes);
                }

                numOfPages--;

                // Records remaining after this page, computed with a page size of 10 once the
                // first page was full. For 25 records, after page 1 it gives 25 - 2 × 10 = 5.
                noOfKeyActionsInPage = (byte)(totalNumOfActions - ((index + 1) * noOfKeyActionsInPage));

                index++;
                // Caps the next page at ten records.
                if (noOfKeyActionsInPage >= totalNumberOfKeyActionsPerRow)
                    noOfKeyActionsInPage = totalNumberOfKeyActionsPerRow;
                totalDataLengthInPage = (byte)(sizeOfKeyAction * noOfKeyActionsInPage);
            }
            return isSuccess;
        }

        /// <summary>
        /// Collects the macro slot numbers referenced by the index tables of profiles 0 to 5. For
        /// each profile it switches profile, reads the table with a 5 ms pre-write sleep and keeps
        /// entry values from 1 to 40; the same slot can appear more than once. A failed read leaves
        /// the buffer zeroed and adds nothing. It ends by selecting Profile_1, whatever profile was
        /// active before, and returns the last read's result.
        /// </summary>
        private static bool getUsedSlotsInfo(DeviceManager deviceManager, out List<byte> usedSlotNumbers)
        {
            var isSuccess = false;
            usedSlotNumbers = new List<byte>();

            for (byte i = 0; i <= 5; i++)
            {
                SetCurrentProfileNumber(deviceManager, (ProfileNo)i);

                IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x02);
                buffer.Add(0x00);
                var common = finlizeCommon(buffer);
                byte[] getCommonResponse = new byte[65];

                byte[] inData;
                isSuccess = (sendHid(deviceManager, common, out inData, 5));
                if (isSuccess)
                {
                    if (inData != null && inData.Length == 65)
                    {
                        // Table entries start at reply byte 5, the same offset at which
                        // MacroKeyMapIndexDataRow places _mouseInfoData.
                        Array.Copy(inData, 5, getCommonResponse, 0, 30);
                        logger?.WriteLine("get profile " + i + " buttons macro key info Success -> " + ArrayExtention.ByteArrayToHexString(inData));
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("get profile " + i + " buttons macro key info inData Error -> ");
                    }
                }

                for (int j = 0; j < 30; ++j)
                {
                    // Only values 1 to 40 count as slot numbers; 0, and anything above 40
                    // including 0xFF, is skipped.
                    if (getCommonResponse[j] > 0 && getCommonResponse[j] <= TotalNumberOfMacroKeySlots)
                    {
                        usedSlotNumbers.Add(getCommonResponse[j]);
                    }
                }
            }
            SetCurrentProfileNumber(deviceManager, ProfileNo.Profile_1);
            return isSuccess;
        }

        /// <summary>
        /// Find a matching Static or Change profile macro slot, if present 
        /// Excluded Macro and Call Back Function
        /// </summary>
        /// <param name="macroData"></param>
        /// <param name="slotNumber"></param>
        /// <returns></returns>
        public static bool MacroAlreadyExists(MacroData macroData, out byte slotNumber)
        {
            bool result = false;
            slotNumber = 0;

            return result;
        }

        /// <summary>
        /// Sends [00 40 1A 07 00 buttonId function 00 repeat type code1 code2]. For a macro
        /// binding, the function byte is the slot number; the redefined-key bytes default to 0.
        /// </summary>
        public static bool SetButton(DeviceManager deviceManager, byte buttonId, byte buttonFunction, byte repeatCounter, byte redefinedKeyType = 0, byte redefinedKeyCode_1 = 0, byte redefinedKeyCode_2 = 0)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x07, (byte)0x40, (byte)0x1a);
            buffer.Add(0x00);
            buffer.Add(buttonId);
            buffer.Add(buttonFunction);
            buffer.Add(0x00);
            buffer.Add(repeatCounter);
            buffer.Add(redefinedKeyType);
            buffer.Add(redefinedKeyCode_1);     // for redefenition of button
            buffer.Add(redefinedKeyCode_2);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }
            logger?.WriteLine("SetButton: status : " + isSuccess + ", buttonID = " + buttonId + ", buttonFunction " + buttonFunction + ", Repeat counter = " + repeatCounter);
            return isSuccess;
        }

        /// <summary>
        /// Sends the same 0x40/0x60 command as SaveLEDAnimation, with buttondefined at index 9
        /// (true is sent as 1) and the slot number twice, at indexes 10 and 11.
        /// </summary>
        public static bool SaveMacroDataToMemory(DeviceManager deviceManager, bool buttondefined, byte slotNumber, ProfileNo profileNo)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x07, (byte)0x40, (byte)0x60);
            buffer.Add(0x00);
            buffer.Add((byte)deviceManager.PPid);
            buffer.Add((byte)(deviceManager.PPid >> 8));
            buffer.Add(0x00);
            buffer.Add(0x00);
            buffer.Add(Convert.ToByte(buttondefined));
            buffer.Add(slotNumber);
            buffer.Add(slotNumber);

            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }
            logger?.WriteLine("SaveMacroDataToMemory: status = " + isSuccess + ", buttonDefined = " + buttondefined + ", slotNumber = " + slotNumber);
            return isSuccess;
        }

        public static bool ButtonStatuRead(DeviceManager deviceManager, out bool is6Keys, out byte dpiNo)
        {
            is6Keys = false;
            dpiNo = 0;
            var isSuccess = false;

            return isSuccess;
        }
        public static bool ButtonStatuRead(DeviceManager deviceManager, byte[] inData, out bool is6Keys, out byte dpiNo)
        {
            is6Keys = false;
            dpiNo = 0;

            return false;
        }

        /// <summary>
        /// Button Vendor read, Response byte#5-byte#15: When read bit is ‘1’ means the button need to be programmed.
        //  F/W will clear the bit when host finish programming the corresponding button.
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="inData"></param>
        /// <param name="isButton1"></param>
        /// <param name="isButton2"></param>
        /// <param name="isButton3"></param>
        /// <param name="isButton4"></param>
        /// <param name="isButton5"></param>
        /// <param name="isButton6"></param>
        /// <param name="isButton7"></param>
        /// <param name="isButton8"></param>
        /// <param name="isButton9"></param>
        /// <param name="isButton10"></param>
        /// <returns></returns>
        public static bool ButtonVendorRead(DeviceManager deviceManager, byte[] inData, out bool isButton1, out bool isButton2, out bool isButton3,
            out bool isButton4, out bool isButton5, out bool isButton6, out bool isButton7, out bool isButton8, out bool isButton9, out bool isButton10)
        {
            // Parses a report that was already read, without sending anything. It scans bytes 5 to
            // 14 for the exact value 0xB0 and sets only the first matching button's flag: if byte
            // 7 is 0xB0, isButton3 is set and later bytes are not examined. It returns false for a
            // null or wrong-length report, or when no byte matches.
            var isSuccess = true;
            isButton1 = false;
            isButton2 = false;
            isButton3 = false;
            isButton4 = false;
            isButton5 = false;
            isButton6 = false;
            isButton7 = false;
            isButton8 = false;
            isButton9 = false;
            isButton10 = false;

            if (inData != null && inData.Length == 65)
            {
               if (inData[5] == (byte)0xb0) { isButton1 = true; }
               else if (inData[6] == (byte)0xb0) { isButton2 = true; }
               else if (inData[7] == (byte)0xb0) { isButton3 = true; }
               else if (inData[8] == (byte)0xb0) { isButton4 = true; }
               else if (inData[9] == (byte)0xb0) { isButton5 = true; }
               else if (inData[10] == (byte)0xb0) { isButton6 = true; }
               else if (inData[11] == (byte)0xb0) { isButton7 = true; }
               else if (inData[12] == (byte)0xb0) { isButton8 = true; }
               else if (inData[13] == (byte)0xb0) { isButton9 = true; }
               else if (inData[14] == (byte)0xb0) { isButton10 = true; }
               else { isSuccess = false; }
            }
            else { isSuccess = false; }
            
            return isSuccess;
        }

        /// <summary>
        /// Sends [00 40 04 01 00 rate]; the enum value is the byte the device receives.
        /// </summary>
        public static bool SetReportRate(DeviceManager deviceManager, ReportRate reportRate)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x01, (byte)0x40, (byte)0x04);
            buffer.Add(0x00);
            buffer.Add((byte)reportRate);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// The int is cut to its low byte, so 300 is sent as 44 and -1 as 0xFF.
        /// </summary>
        public static bool SetLODLevel(DeviceManager deviceManager, int lodLevel)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x01, (byte)0x40, (byte)0x07);
            buffer.Add(0x00);
            buffer.Add((byte)lodLevel);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        public static bool SensorParameterWrite(DeviceManager deviceManager, byte rpth, byte rmsq, byte asEn, byte liftNo)
        {
            return false;
        }

        public static bool SetDpiEnable(DeviceManager deviceManager, bool dpi1Enabled, bool dpi2Enabled, bool dpi3Enabled, bool dpi4Enabled, bool dpi5Enabled)
        {
            return false;
        }

        /// <summary>
        /// The payload is the current level, a constant 0x01, then the five level bytes: seven
        /// bytes, as the length says.
        /// </summary>
        public static bool SetDpi(DeviceManager deviceManager, byte currentDpiLevel,
            byte dpi1, byte dpi2, byte dpi3, byte dpi4, byte dpi5)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x07, (byte)0x40, (byte)0x06);
            buffer.Add(0x00);
            buffer.Add(currentDpiLevel);
            buffer.Add(0x01);
            buffer.Add(dpi1);
            buffer.Add(dpi2);
            buffer.Add(dpi3);
            buffer.Add(dpi4);
            buffer.Add(dpi5);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// Sends the same fixed eight-byte payload under sub-command 0x62 on every call.
        /// </summary>
        public static bool ResetDefaults(DeviceManager deviceManager)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x08, (byte)0x40, (byte)0x62);
            buffer.Add(0x00);
            buffer.Add((byte)0x36);
            buffer.Add((byte)0x31);
            buffer.Add((byte)0x18);
            buffer.Add((byte)0x38);
            buffer.Add((byte)0x27);
            buffer.Add((byte)0x98);
            buffer.Add((byte)0x10);
            buffer.Add((byte)0x94);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// Starts calibration, then polls once a second until the status is anything other than
        /// Running; a failed read gives Fail and so ends the loop. The calling thread stays blocked
        /// for as long as the device keeps reporting Running, and it sleeps once more after the
        /// final status. _deviceLock is taken only inside each request, so other commands can run
        /// between polls.
        /// </summary>
        public static MouseCalibrationStatus SensorCalibration(DeviceManager deviceManager)
        {
            var status = MouseCalibrationStatus.Running;

            if (initSensorCalibration(deviceManager))
            {
                while (status == MouseCalibrationStatus.Running)
                {
                    status = getCalibrationStatus(deviceManager);
                    logger?.WriteLine("SensorCalibration: status " + status);
                    Thread.Sleep(1000);
                }
            }
            else
            {
                status = MouseCalibrationStatus.Fail;
                logger?.WriteError("SensorCalibration: status " + status);
            }

            return status;
        }


        /// <summary>
        /// Write command 0x40 with sub-command 0x08 and payload 0x02. getCalibrationStatus reads
        /// the same sub-command with command 0xC0.
        /// </summary>
        public static bool initSensorCalibration(DeviceManager deviceManager)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x01, (byte)0x40, (byte)0x08);
            buffer.Add(0x00);
            buffer.Add((byte)0x02);

            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }

            return isSuccess;
        }

        /// <summary>
        /// Defaults to Fail, so a failed or malformed exchange stops SensorCalibration's loop
        /// rather than keeping it polling.
        /// </summary>
        public static MouseCalibrationStatus getCalibrationStatus(DeviceManager deviceManager)
        {
            var status = MouseCalibrationStatus.Fail;

            IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x08);
            buffer.Add(0x00);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                if (sendHid(deviceManager, common, out byte[] inData))
                {
                    if (inData != null && inData.Length == 65)
                    {
                        status = (MouseCalibrationStatus)inData[5];
                    }
                    else
                    {
                        logger?.WriteError("getCalibrationStatus inData Error -> ");
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// The payload is the PPid low and high bytes, then the three function flags as 0 or 1,
        /// then the two int values. Convert.ToByte throws OverflowException for ints outside 0 to
        /// 255.
        /// </summary>
        public static bool SetDeviceInformation(DeviceManager deviceManager,MouseDeviceInfo mouseDeviceInfo,bool bProfileFunction, bool bLightingFunction, bool bButtonDefineFunction,int macroKeyData,int macroKeyName)
        {
            var isSuccess = false;
            IList<byte> buffer = createCommon((byte)0x07, (byte)0x40, (byte)0x60);
            buffer.Add(0x00);
            buffer.Add((byte)deviceManager.PPid);
            buffer.Add((byte)(deviceManager.PPid >> 8));
            buffer.Add(Convert.ToByte(bProfileFunction));
            buffer.Add(Convert.ToByte(bLightingFunction));
            buffer.Add(Convert.ToByte(bButtonDefineFunction));
            buffer.Add(Convert.ToByte(macroKeyData));
            buffer.Add(Convert.ToByte(macroKeyName));

            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                isSuccess = sendHid(deviceManager, common);
            }
            return isSuccess;
        }

        /// <summary>
        /// The request carries four fixed bytes after the index-4 zero. On success, the reply's
        /// data from index 5 is unmarshalled into the struct, as laid out on MouseDeviceInfo.
        /// </summary>
        public static bool GetDeviceInformation(DeviceManager deviceManager, out MouseDeviceInfo mouseDeviceInfo)
        {
            var isSuccess = false;
            mouseDeviceInfo = new MouseDeviceInfo();

            IList<byte> buffer = createCommon((byte)0x04, (byte)0xc0, (byte)0x00);
            buffer.Add(0x00);
            buffer.Add((byte)0x18);
            buffer.Add((byte)0x25);
            buffer.Add((byte)0x51);
            buffer.Add((byte)0x32);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                byte[] getCommonResponse = new byte[65];

                if (sendHid(deviceManager, common, out byte[] inData))
                {
                    if (inData != null && inData.Length == 65)
                    {
                        // Shifts the data down by five bytes, so the last five bytes of the buffer
                        // stay zero.
                        Array.Copy(inData, 5, getCommonResponse, 0, 60);   
						logger?.WriteLine("GetDeviceInformation Success -> " + ArrayExtention.ByteArrayToHexString(inData));
                        mouseDeviceInfo = ArrayExtention.ToStruct<MouseDeviceInfo>(getCommonResponse);
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetDeviceInformation inData Error -> ");
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Battery Status
        /// Byte #4: Power Source of the device 0:Battery. 1: Wired.
        /// Byte #5: Battery Levl of the device. This Information should be useful when Byte #4 is 1.
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="isConnected"></param>
        /// <param name="batteryLevel"></param>
        /// <returns></returns>
        public static bool GetBatteryStatus(DeviceManager deviceManager, out bool isConnected, out int batteryLevel)
        {
            // After padding, the packet is identical to GetRFBatteryStatus's, because both add
            // only zero bytes after the 0xC0/0x0A header. On success the level is reply byte 5,
            // taken as is.
            bool isSuccess = false;
            batteryLevel = 0;
            isConnected = false;
            
            IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x0a);
            buffer.Add(0x00);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                if (sendHid(deviceManager, common, out byte[] inData))
                {
                    if (inData != null && inData.Length == 65)
                    {
                        if(inData[4] == (byte)0x01)
                        {
                            isConnected = true;
                        }
                        else
                        {
                            isConnected = true;
                        }
                        batteryLevel = (int)inData[5];
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetRFConnectionStatus inData Error -> ");
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Sends the 0xC0/0x09 header without the index-4 zero, which finlizeCommon zero-fills
        /// anyway. isConnected is true only when reply byte 5 is exactly 0xCC.
        /// </summary>
        public static bool GetRFConnectionStatus(DeviceManager deviceManager, out bool isConnected)
        {
            bool isSuccess = false;
            isConnected = false;

            IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x09);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                if (sendHid(deviceManager, common, out byte[] inData))
                {
                    if (inData != null && inData.Length == 65)
                    {
                        if (inData[5] == (byte)0xcc)
                        {
                            isConnected = true;
                        }
                        else
                        {
                            isConnected = false;
                        }
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetRFConnectionStatus inData Error -> ");
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Get RF mouse battery, charging, critical, quick-charging and endurance mode status 
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="isConnected"></param>
        /// <param name="iBatteryLevel"></param>
        /// <param name="isBatteryCharging"></param>
        /// <param name="isBatteryCritical"></param>
        /// <param name="isBatteryQCCharging"></param>
        /// <param name="isBatteryInEnduranceMode"></param>
        /// <returns></returns>
        public static bool GetRFBatteryStatus(DeviceManager deviceManager, out bool isConnected, out int iBatteryLevel, out bool isBatteryCharging,out bool isBatteryCritical, out bool isBatteryQCCharging, out bool isBatteryInEnduranceMode)
        {
            // The level comes from byte 11; when byte 6 is 10 or less it caps the level. Byte 6 =
            // 8 with byte 11 = 15 gives 8, while byte 6 = 20 keeps 15. A critical flag (byte 8 =
            // 1) sets the level back to byte 11, undoing that cap. The charging, quick-charging
            // and endurance flags are each true only when their byte is exactly 1.
            bool isSuccess = false;
            iBatteryLevel = 0;
            isConnected = false;
            isBatteryCharging = false;
            isBatteryCritical = false;
            isBatteryQCCharging = false;
            isBatteryInEnduranceMode = false;

            IList<byte> buffer = createCommon((byte)0x00, (byte)0xc0, (byte)0x0a);
            buffer.Add(0x00);
            buffer.Add(0x00);
            var common = finlizeCommon(buffer);

            lock (_deviceLock)
            {
                if (sendHid(deviceManager, common, out byte[] inData))
                {
                    if (inData != null && inData.Length == 65)
                    {
                        //buffer[5]-Mouse type buffer[6]-MaximumLog mouse battery buffer[7]-Boolean of mouse charging buffer[8]-Boolean of mouse battery critical buffer[9]-Boolean of quick charging buffer[10]-Boolean of endurance mode buffer[11]-Current log mouse battery level

                        if (inData[5] == (byte)0x01)
                        {
                            isConnected = true;
                        }
                        
                        iBatteryLevel = (int)inData[11];
                        if(inData[6] <= 10)//10%
                        {
                            if (iBatteryLevel > inData[6])
                                iBatteryLevel = inData[6];
                        }

                        logger?.WriteLine("GetRFBatteryStatus() BatteryLevel = " + iBatteryLevel);

                        if (inData[7] == (byte)0x01)
                        {
                            isBatteryCharging = true;
                        }

                        if (inData[8] == (byte)0x01)
                        {
                            isBatteryCritical = true;
                            iBatteryLevel = (int)inData[11];
                        }

                        isBatteryQCCharging = inData[9] == (byte)0x01;
                        isBatteryInEnduranceMode = inData[10] == (byte)0x01;
                   
                        isSuccess = true;
                    }
                    else
                    {
                        logger?.WriteError("GetRFBatteryStatus inData Error -> ");
                    }
                }
                else if (inData != null)
                {
                    logger?.WriteLine("GetRFBatteryStatus() Failed!!inData =" + ArrayExtention.ByteArrayToHexString(inData));
                }
                   
            }

            return isSuccess;
        }
        /// <summary>
        /// A reply belongs to a command only when it is 65 bytes long and bytes 1 and 2 echo the
        /// command and sub-command; only then does this return true. Among matching replies, byte 6
        /// equal to 0xFA sets isFailed, and byte 7 is logged as the device's error code. A reply
        /// that does not match returns false, which sendHid treats as unrelated and reads again.
        /// </summary>
        private static bool commonStatus(byte[] data, Byte command, Byte subCommand, out bool isFailed)
        {
            isFailed = false; // true if retry is necessary
            if (data.Length == 65 && data[1] == command && data[2] == subCommand)
            {
                if (data[6] == 0xfa)
                {
                    isFailed = true;
                    logger?.WriteError("commonStatus: Error Returned " + data[7].ToString());
                }
                return true;
            }

            return false;
        }

        #endregion

        #region HidHelper

        // This function should be sent by mouse access without worry about the present status of device Openness
        private static bool sendHid(DeviceManager deviceManager, byte[] data,int sleepTime = 7)
        {
            // Each of up to maxRetries attempts sleeps sleepTime ms, writes the report, then reads
            // with ReadDataOverLapped(500, 65). Unmatched replies are skipped. A matched reply
            // flagged 0xFA ends the attempt, a matched clean reply returns true, and a failed read
            // ends the attempt. A failed write goes straight to the next attempt. Any exception
            // abandons the remaining attempts and returns false.
            try
            {
                for (int i = 0; i < maxRetries; ++i)
                {
                    Thread.Sleep(sleepTime);
                    bool isStatusFailed = false;
                    if (deviceManager.HidHelper.WriteData(data))
                    {
                        while (true) // Changes made to read the status in case of fail or timeout directly instead of resend data
                        {
                            var isDataToBeRead = deviceManager.HidHelper.ReadDataOverLapped(500, 65,out byte[] inData);
                            if (isDataToBeRead)
                            {
                                if (commonStatus(inData, data[1], data[2], out isStatusFailed))
                                {
                                    if (isStatusFailed)
                                    {
                                        logger?.WriteError("sendHid(2) retry");
                                        logger?.WriteLine("sendHid Failed - inData - " + ArrayExtention.ByteArrayToHexString(inData));
                                        break;
                                    }
                                    else
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    logger?.WriteError("sendHid(0) read again");
                                }
                            }
                            else
                            {
                                break;
                                
                            }
                        }
                    }

                    // A device-flagged failure was already logged above, so the generic retry line
                    // is written only for failed writes and failed reads.
                    if (!isStatusFailed)
                    {
                        logger?.WriteError("sendHid(0) retry");
                    }
                    
                }
            }
            catch (Exception e)
            {
                logger?.WriteError("sendHid(0) Failed -> " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Same exchange as the other overload, but it also returns the reply. On success inData is
        /// the matched report. On failure it holds whatever the last read assigned, or null if no
        /// read ran, so callers check the return value before using it.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte[] data, out byte[] inData,int sleepTime = 7)
        {
            inData = null;

            try
            {
                for (int i = 0; i < maxRetries; ++i)
                {
                    Thread.Sleep(sleepTime);
                    bool isStatusFailed = false;

                    if (deviceManager.HidHelper.WriteData(data))
                    {
                        while (true) // Changes made to read the status in case of fail or timeout directly instead of resend data
                            {
                            var isDataToBeRead = deviceManager.HidHelper.ReadDataOverLapped(500, 65, out inData);
                            if (isDataToBeRead)
                            {
                                if (commonStatus(inData, data[1], data[2], out isStatusFailed))
                                {
                                    if (isStatusFailed)
                                    {
                                        logger?.WriteError("sendHid(2) retry");
                                        logger?.WriteLine("sendHid Failed - inData - " + ArrayExtention.ByteArrayToHexString(inData));
                                        break;
                                    }
                                    else
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    logger?.WriteError("sendHid(2) read again");
                                }
                            }
                            else
                            {
                                break;

                            }
                        }
                    }

                    if (!isStatusFailed)
                    {
                        logger?.WriteError("sendHid(2) retry");
                    }
                }
            }
            catch (Exception e)
            {
                logger?.WriteError("sendHid(2) Failed -> " + e.Message);
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Calls Monitor.Enter on the object every command locks, so while a caller holds it, other
        /// threads' commands wait. The holding thread can still call them because Monitor is
        /// reentrant. Each call needs a matching UnLockDevice on the same thread.
        /// </summary>
        public static void LockDevice()
        {
            Monitor.Enter(_deviceLock);
        }

        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException when the calling thread does not hold
        /// the lock.
        /// </summary>
        public static void UnLockDevice()
        {
            Monitor.Exit(_deviceLock);
        }

        /// <summary>
        /// 256 entries, sixteen per row, indexed directly by a virtual-key value in
        /// SetNormalKeyMake and SetNormalKeyBreak; the byte found there becomes the record's key
        /// code.
        /// </summary>
        static byte[] WindowsVirtualKeyToHidTable = new byte[]
{
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x2A,0x2B,0xFF,0xFF,0xFF,0x28,0xFF,0xFF,  //0x00 - 0x0F
    0xE1,0xE0,0xE2,0x48,0x39,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x29,0xFF,0xFF,0xFF,0xFF,  //0x10 - 0x1F
    0x2C,0x4B,0x4E,0x4D,0x4A,0x50,0x52,0x4F,0x51,0xFF,0xFF,0xFF,0x46,0x49,0x4C,0xFF,  //0x20 - 0x2F
    0x27,0x1E,0x1F,0x20,0x21,0x22,0x23,0x24,0x25,0x26,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0x30 - 0x3F
    0xFF,0x04,0x05,0x06,0x07,0x08,0x09,0x0A,0x0B,0x0C,0x0D,0x0E,0x0F,0x10,0x11,0x12,  //0x40 - 0x4F
    0x13,0x14,0x15,0x16,0x17,0x18,0x19,0x1A,0x1B,0x1C,0x1D,0xE3,0xE7,0xFF,0xFF,0xFF,  //0x50 - 0x5F
    0x62,0x59,0x5A,0x5B,0x5C,0x5D,0x5E,0x5F,0x60,0x61,0x55,0x57,0xFF,0x56,0x63,0x54,  //0x60 - 0x6F
    0x3A,0x3B,0x3C,0x3D,0x3E,0x3F,0x40,0x41,0x42,0x43,0x44,0x45,0x68,0x69,0x6A,0x6B,  //0x70 - 0x7F
    0x6C,0x6D,0x6E,0x6F,0x70,0x71,0x72,0x73,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0x80 - 0x8F
    0x53,0x47,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0x90 - 0x9F
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0xA0 - 0xAF
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x33,0x2E,0x36,0x2D,0x37,0x38,  //0xB0 - 0xBF
    0x35,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0xC0 - 0xCF
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x2F,0x31,0x30,0x34,0xFF,  //0xD0 - 0xDF
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0xE0 - 0xEF
    0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,  //0xF0 - 0xFF
};

    }
}
