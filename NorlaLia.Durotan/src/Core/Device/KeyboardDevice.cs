using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorlaLia.Core.Common;
using LoggerUtility;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// The keyboards' report protocol (Durotan, Martell, Tully, TullyRGB). Every request is one
    /// 65-byte report: byte 0 the report id (0), byte 1 the command (0x40 write, 0xc0 read), byte 2
    /// the subcommand, byte 3 the payload length, byte 4 zero, the payload from byte 5 on. The
    /// keyboard answers with a report that echoes bytes 1 and 2.
    /// </summary>
    internal static class KeyboardDevice
    {
        private static readonly ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;

        private static object _deviceLock = new object();

        private const byte Write = 0x40;
        private const byte Read = 0xc0;

        /// <summary>
        /// The subcommands, each used with Write, and Status also with Read.
        /// </summary>
        private enum Command : byte
        {
            Status = 0x01,
            Key = 0x02,
            Sleep = 0x03,
            Reset = 0x04,
            Led = 0x10,
            Zones = 0x11,
            MacroKeyLed = 0x12,
            WholeKeyboardLed = 0x13,
            PerKeyLed = 0x14,
            FullKeyboardLed = 0x15
        }

        /// <summary>
        /// Per-key LEDs in one PerKeyLed report.
        /// </summary>
        private const int PerKeyLedsPerReport = 4;

        /// <summary>
        /// The 13 zones of the Durotan, bits 0 to 12 of a zone mask.
        /// </summary>
        private const ushort AllZones = 0x1FFF;

        /// <summary>
        /// The Durotan's grouped LEDs (LigthingInfo and LigthingInfo2) and the zones each lights.
        /// LEDs 1 to 13 are the zones themselves (LigthingInfo3).
        /// </summary>
        private static readonly Dictionary<int, byte[]> groupZones = new Dictionary<int, byte[]>
        {
            { 14, new byte[] { 1, 2 } },
            { 15, new byte[] { 3, 5, 6 } },
            { 16, new byte[] { 4 } },
            { 17, new byte[] { 7, 8 } },
            { 18, new byte[] { 9 } },
            { 19, new byte[] { 10 } },
            { 20, new byte[] { 11 } },
            { 21, new byte[] { 12, 13 } },
            { 22, new byte[] { 1, 3, 4 } },
            { 23, new byte[] { 2, 5, 6 } },
            { 24, new byte[] { 7, 8, 9 } }
        };

        #region Enums

        public enum ProfileId : byte
        {
            First = 0x01,
            Second = 0x02,
            Third = 0x03
        }

        public enum KeyMode : byte
        {
        }

        public enum LanguageMode : byte
        {
        }

        public enum WelcomeMode : byte
        {
        }

        public enum LockKeyStatus : byte
        {
        }

        /// <summary>
        /// The polling rate delay; a selected delay is sent as its index plus one.
        /// </summary>
        public enum ReportRate : byte
        {
            MS_1 = 0x00
        }

        /// <summary>
        /// A selected sleep time is sent as its index plus one.
        /// </summary>
        public enum SleepTimer : byte
        {
            Disable = 0x00
        }

        public enum SleepLighting : byte
        {
            GoDark = 0x01
        }

        /// <summary>
        /// The hardware keys in the keyboard's input report (bytes 1 to 4): one bit each while
        /// pressed, all clear on release.
        /// </summary>
        public enum KeyCode : uint
        {
            Break = 0,
            M1 = 1 << 0,
            M2 = 1 << 1,
            M3 = 1 << 2,
            M4 = 1 << 3,
            M5 = 1 << 4,
            MacroMode = 1 << 5,
            Alien = 1 << 6,
            ProfileSwitch = 1 << 7
        }

        public enum NormlKeyAddress : byte
        {
            AlienHeadKey = 0x01,
            WinKey = 0x02,
            LeftShiftKey = 0x03,
            TabKey = 0x04,
            LeftAltKey = 0x05,
            RightAltKey = 0x06,
            ApplicationKey = 0x07
        }

        public enum NormalKeyFunction : byte
        {
            Normal = 0x00,
            Disbale = 0x01
        }

        /// <summary>
        /// HID usages of the keys SetKey assigns; ToggleKBLight is the keyboard's own.
        /// </summary>
        public enum ScanCode : byte
        {
            TabKey = 0x2B,
            ApplicationKey = 0x65,
            LeftShiftKey = 0xE1,
            LeftAltKey = 0xE2,
            WinKey = 0xE3,
            RightAltKey = 0xE6,
            ToggleKBLight = 0xF0
        }

        public enum LedMode : byte
        {
            OFF = 0x00,
            Color = 0x01,
            Breathing = 0x02,
            Morphing = 0x03,
            Spectrum = 0x04,
            Pulsing = 0x05,
            Default_Cyberel_Blue = 0x06,
            Raindrops = 0x07,
            Arrows = 0x08,
            Fireworks = 0x09,
            Kinghtrifers = 0x0A,
            Sithlord = 0x0B,
            RainbowWave = 0x0C,
            Single_Color_Raindrops = 0x0D,
            Rainbow_Raindrops = 0x0E,
            Scanner = 0x0F,
            XRay = 0x10,
            Single_Color_Wave = 0x11,
            Rainbow_Wave = 0x12,
            Reactive = 0x13,
            NoChange = 0xFF
        }

        public enum LedColorMode : byte
        {
            Single = 0x01,
            Morphing = 0x02,
            Rainbow = 0x03
        }

        /// <summary>
        /// TempoValueN is the keyboard's tempo step N, sent as N - 1; a higher step is slower.
        /// </summary>
        public enum LedTempo : byte
        {
            High = 0x01,
            TempoValue3 = 2,
            TempoValue4 = 3,
            TempoValue5 = 4,
            TempoValue6 = 5,
            TempoValue7 = 6,
            Medium = 0x08,
            TempoValue10 = 9,
            TempoValue11 = 10,
            TempoValue13 = 12,
            TempoValue15 = 14,
            Low = 0x0F,
            TempoValue25 = 24,
            TempoValue26 = 25,
            TempoValue27 = 26,
            TempoValue29 = 28,
            TempoValue46 = 45,
            TempoValue54 = 53,
            TempoValue56 = 55
        }

        /// <summary>
        /// Brightness in tenths: callers may send any level from 0 to 10.
        /// </summary>
        public enum LedBrightness : byte
        {
            Level0 = 0,
            Level2 = 2,
            Level3 = 3,
            Level9 = 9
        }

        public enum LedActionDuration : byte
        {
            Disable = 0x00,
            Low = 0x01,
            Medium = 0x02,
            High = 0x03
        }

        /// <summary>
        /// Whether the setting is for the keys' resting light or for their light on a key press.
        /// </summary>
        public enum LedAnimations : byte
        {
            Static = 0x00,
            KeyPress = 0x01
        }

        public enum LedRepeatCycle : byte
        {
            Infinite = 0x00,
            One = 0x01
        }

        public enum LedAnimationDirection : byte
        {
            NotSupported = 0x00,
            LeftToRight = 0x01,
            RightToLeft = 0x02,
            TopToBottom = 0x03,
            BottomToTop = 0x04
        }

        #endregion

        #region Structures

        /// <summary>
        /// One LED's lighting. LED 255 stands for the whole keyboard (zone number 0); a Durotan LED
        /// gets the zones it lights, other LED ids none.
        /// </summary>
        public class LightData
        {
            public ProfileId _profileId = ProfileId.First;
            public LedMode _ledMode = LedMode.Color;
            public LedColorMode _ledColorMode = LedColorMode.Single;
            public uint _color0;
            public uint _color1;
            public LedTempo _ledTempo = LedTempo.Medium;
            public LedBrightness _ledBrightness = LedBrightness.Level9;
            public LedActionDuration _ledActionDuration = LedActionDuration.Disable;
            public LedAnimations _ledAnimations = LedAnimations.Static;
            public LedRepeatCycle _ledRepeatCycle = LedRepeatCycle.Infinite;
            public LedAnimationDirection ledAnimationDirection = LedAnimationDirection.NotSupported;
            public ushort _zones;
            public byte _zoneNo;

            public LightData(int ledId)
            {
                if (ledId == 255)
                {
                    _zones = AllZones;
                }
                else if (ledId >= 1 && ledId <= 13)
                {
                    _zoneNo = (byte)ledId;
                    _zones = (ushort)(1 << (ledId - 1));
                }
                else if (groupZones.TryGetValue(ledId, out byte[] zones))
                {
                    foreach (byte zone in zones)
                    {
                        _zones |= (ushort)(1 << (zone - 1));
                    }
                }
            }
        }

        public class NormalKeyData
        {
            public NormlKeyAddress _address;
            public NormalKeyFunction _function;
            public byte _scanCode;

            public NormalKeyData(NormlKeyAddress address, NormalKeyFunction function, byte scanCode)
            {
                _address = address;
                _function = function;
                _scanCode = scanCode;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Example: 0xFF112233 gives r 0x11, g 0x22, b 0x33.
        /// </summary>
        private static void convertARGBToRGBByte(uint color, out byte r, out byte g, out byte b)
        {
            r = (byte)((color & 0x00ff0000) >> 16);
            g = (byte)((color & 0x0000ff00) >> 08);
            b = (byte)((color & 0x000000ff) >> 00);
        }

        private static void addColor(IList<byte> buffer, uint color)
        {
            byte r, g, b;
            convertARGBToRGBByte(color, out r, out g, out b);
            buffer.Add(r);
            buffer.Add(g);
            buffer.Add(b);
        }

        private static IList<byte> createCommon(byte length, byte command, Command subCommand)
        {
            return new List<byte> { 0x00, command, (byte)subCommand, length, 0x00 };
        }

        /// <summary>
        /// Pads the request with zero bytes to the fixed 65-byte report size.
        /// </summary>
        private static byte[] finlizeCommon(IList<byte> data)
        {
            var common = data.ToArray();
            Array.Resize<byte>(ref common, 65);

            return common;
        }

        /// <summary>
        /// A response answers a request only when it is 65 bytes and echoes the command in byte 1
        /// and the subcommand in byte 2. Byte 6 equal to 0xfa marks a failure on the keyboard,
        /// with its code in byte 7; isFailed then asks for the request to be written again.
        /// </summary>
        private static bool commonStatus(byte[] data, byte command, byte subCommand, out bool isFailed)
        {
            isFailed = false;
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

        private static bool sendHid(DeviceManager deviceManager, byte[] data)
        {
            return sendHid(deviceManager, data, out byte[] inData);
        }

        /// <summary>
        /// Makes up to 6 write attempts, 7 ms apart. After a write it reads with a 500 ms timeout;
        /// a report that does not echo the request is dropped and read again, a failure or a read
        /// timeout goes on to a fresh write. inData is the last report read.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte[] data, out byte[] inData)
        {
            inData = null;

            try
            {
                lock (_deviceLock)
                {
                    for (int i = 0; i < 6; ++i)
                    {
                        Thread.Sleep(7);
                        bool isStatusFailed = false;

                        if (deviceManager.HidHelper.WriteData(data))
                        {
                            while (deviceManager.HidHelper.ReadDataOverLapped(500, 65, out inData))
                            {
                                if (commonStatus(inData, data[1], data[2], out isStatusFailed))
                                {
                                    if (isStatusFailed)
                                    {
                                        break;
                                    }

                                    return true;
                                }

                                logger?.WriteError("sendHid read again");
                            }
                        }

                        logger?.WriteError("sendHid retry");
                    }
                }
            }
            catch (Exception e)
            {
                logger?.WriteError("sendHid Failed -> " + e.Message);
            }

            return false;
        }

        #endregion

        #region Commands

        public static bool GetStatus(DeviceManager deviceManager, out ProfileId profileId, out KeyMode keyMode, out LanguageMode language, out WelcomeMode welcomeMode, out LockKeyStatus lockKey, out ReportRate reportRate)
        {
            profileId = 0;
            keyMode = 0;
            language = 0;
            welcomeMode = 0;
            lockKey = 0;
            reportRate = 0;

            IList<byte> buffer = createCommon(0x06, Read, Command.Status);

            if (sendHid(deviceManager, finlizeCommon(buffer), out byte[] inData))
            {
                profileId = (ProfileId)inData[5];
                keyMode = (KeyMode)inData[6];
                language = (LanguageMode)inData[7];
                welcomeMode = (WelcomeMode)inData[8];
                lockKey = (LockKeyStatus)inData[9];
                reportRate = (ReportRate)inData[10];
                return true;
            }

            return false;
        }

        public static bool SetStatus(DeviceManager deviceManager, ProfileId profileId, KeyMode keyMode, LanguageMode language, WelcomeMode welcomeMode, LockKeyStatus lockKey, ReportRate reportRate)
        {
            IList<byte> buffer = createCommon(0x06, Write, Command.Status);
            buffer.Add((byte)profileId);
            buffer.Add((byte)keyMode);
            buffer.Add((byte)language);
            buffer.Add((byte)welcomeMode);
            buffer.Add((byte)lockKey);
            buffer.Add((byte)reportRate);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        /// <summary>
        /// Assigns each key a function and a scan code: three bytes (address, function, scan
        /// code) a key after the profile and the key count.
        /// </summary>
        public static bool SetKey(DeviceManager deviceManager, ProfileId profileId, IList<NormalKeyData> normalKeyDataList)
        {
            IList<byte> buffer = createCommon((byte)(2 + 3 * normalKeyDataList.Count), Write, Command.Key);
            buffer.Add((byte)profileId);
            buffer.Add((byte)normalKeyDataList.Count);
            foreach (NormalKeyData normalKeyData in normalKeyDataList)
            {
                buffer.Add((byte)normalKeyData._address);
                buffer.Add((byte)normalKeyData._function);
                buffer.Add(normalKeyData._scanCode);
            }

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        public static bool SetSleepMode(DeviceManager deviceManager, SleepTimer sleepTimer, SleepLighting sleepLighting)
        {
            IList<byte> buffer = createCommon(0x02, Write, Command.Sleep);
            buffer.Add((byte)sleepTimer);
            buffer.Add((byte)sleepLighting);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        public static bool ResetDefaults(DeviceManager deviceManager)
        {
            IList<byte> buffer = createCommon(0x00, Write, Command.Reset);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        /// <summary>
        /// Lights the zones in the mask (a Durotan LED's _zones) for the resting light (Static) or
        /// the key-press light (KeyPress). LedMode.NoChange keeps what the zones have.
        /// </summary>
        public static bool SetLed(DeviceManager deviceManager, ProfileId profileId, LedMode ledMode, uint color0, uint color1, LedTempo ledTempo, LedBrightness ledBrightness,
                                  LedActionDuration ledActionDuration, LedColorMode ledColorMode, LedAnimations ledAnimations, ushort zones)
        {
            IList<byte> buffer = createCommon(0x0F, Write, Command.Led);
            buffer.Add((byte)profileId);
            buffer.Add((byte)ledAnimations);
            buffer.Add((byte)zones);
            buffer.Add((byte)(zones >> 8));
            buffer.Add((byte)ledMode);
            buffer.Add((byte)ledColorMode);
            addColor(buffer, color0);
            addColor(buffer, color1);
            buffer.Add((byte)ledTempo);
            buffer.Add((byte)ledBrightness);
            buffer.Add((byte)ledActionDuration);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        /// <summary>
        /// One colour per zone number: four bytes (zone, r, g, b) a zone after the profile, the
        /// brightness and the zone count.
        /// </summary>
        public static bool SetZones(DeviceManager deviceManager, ProfileId profileId, IList<Tuple<byte, uint>> zoneData, LedBrightness ledBrightness)
        {
            IList<byte> buffer = createCommon((byte)(3 + 4 * zoneData.Count), Write, Command.Zones);
            buffer.Add((byte)profileId);
            buffer.Add((byte)ledBrightness);
            buffer.Add((byte)zoneData.Count);
            foreach (Tuple<byte, uint> zone in zoneData)
            {
                buffer.Add(zone.Item1);
                addColor(buffer, zone.Item2);
            }

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        /// <summary>
        /// The colours of the macro keys' light in the three macro modes.
        /// </summary>
        public static bool SetMacroKeyLed(DeviceManager deviceManager, ProfileId profileId, uint color0, uint color1, uint color2)
        {
            IList<byte> buffer = createCommon(0x0A, Write, Command.MacroKeyLed);
            buffer.Add((byte)profileId);
            addColor(buffer, color0);
            addColor(buffer, color1);
            addColor(buffer, color2);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        public static bool SetWholeKeyboardLEDControl(DeviceManager deviceManager, ProfileId profileId, byte brightness)
        {
            IList<byte> buffer = createCommon(0x02, Write, Command.WholeKeyboardLed);
            buffer.Add((byte)profileId);
            buffer.Add(brightness);

            return sendHid(deviceManager, finlizeCommon(buffer));
        }

        /// <summary>
        /// Turns every light off (goDark) or back on at full brightness.
        /// </summary>
        public static bool SetWholeKeyboardLEDControl(DeviceManager deviceManager, ProfileId profileId, bool goDark)
        {
            return SetWholeKeyboardLEDControl(deviceManager, profileId, (byte)(goDark ? LedBrightness.Level0 : LedBrightness.Level9));
        }

        /// <summary>
        /// Per-key lighting, PerKeyLedsPerReport keys a report: 13 bytes (LED id, animations, mode,
        /// colour mode, two colours, tempo, brightness, repeat cycle) a key after the profile, the
        /// save flag and the key count.
        /// </summary>
        public static bool SetPKRGBLed(DeviceManager deviceManager, ProfileId profileId, IList<Tuple<int, LightData>> lightDataList, bool isSave)
        {
            bool isSuccess = true;

            for (int first = 0; first < lightDataList.Count; first += PerKeyLedsPerReport)
            {
                var keys = lightDataList.Skip(first).Take(PerKeyLedsPerReport).ToList();
                IList<byte> buffer = createCommon((byte)(3 + 13 * keys.Count), Write, Command.PerKeyLed);
                buffer.Add((byte)profileId);
                buffer.Add((byte)(isSave ? 1 : 0));
                buffer.Add((byte)keys.Count);
                foreach (Tuple<int, LightData> key in keys)
                {
                    LightData lightData = key.Item2;
                    buffer.Add((byte)key.Item1);
                    buffer.Add((byte)lightData._ledAnimations);
                    buffer.Add((byte)lightData._ledMode);
                    buffer.Add((byte)lightData._ledColorMode);
                    addColor(buffer, lightData._color0);
                    addColor(buffer, lightData._color1);
                    buffer.Add((byte)lightData._ledTempo);
                    buffer.Add((byte)lightData._ledBrightness);
                    buffer.Add((byte)lightData._ledRepeatCycle);
                }

                isSuccess = sendHid(deviceManager, finlizeCommon(buffer)) && isSuccess;
            }

            return isSuccess;
        }

        /// <summary>
        /// One whole-keyboard effect for each entry, with its direction.
        /// </summary>
        public static bool SetFullKeyboardLed(DeviceManager deviceManager, ProfileId profileId, IList<Tuple<int, LightData>> lightDataList)
        {
            bool isSuccess = true;

            foreach (Tuple<int, LightData> entry in lightDataList)
            {
                LightData lightData = entry.Item2;
                IList<byte> buffer = createCommon(0x0E, Write, Command.FullKeyboardLed);
                buffer.Add((byte)profileId);
                buffer.Add((byte)lightData._ledAnimations);
                buffer.Add((byte)lightData._ledMode);
                buffer.Add((byte)lightData._ledColorMode);
                addColor(buffer, lightData._color0);
                addColor(buffer, lightData._color1);
                buffer.Add((byte)lightData._ledTempo);
                buffer.Add((byte)lightData._ledBrightness);
                buffer.Add((byte)lightData._ledRepeatCycle);
                buffer.Add((byte)lightData.ledAnimationDirection);

                isSuccess = sendHid(deviceManager, finlizeCommon(buffer)) && isSuccess;
            }

            return isSuccess;
        }

        #endregion
    }
}
