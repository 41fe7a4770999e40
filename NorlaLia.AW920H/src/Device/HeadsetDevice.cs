using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NorlaLia.Core.Common;
using LoggerUtility;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// The headset's report protocol, through the dongle or the Bluetooth link. It speaks the same
    /// 65-byte reports as the AW320M's MouseDevice: 0xc0 0x09 is the link status, 0xc0 0x0a the battery.
    /// </summary>
    internal static class HeadsetDevice
    {
        private static readonly ILogger logger = LoggerUtility.Factories.LoggerFactory.LoggerInstance;

        private static object _deviceLock = new object();

        #region Structures

        public enum BacklitColor : byte
        {
            Single = 0x01,
            TwoColor = 0x02,
            Rainbow = 0x04
        };

        public enum BacklitMode : byte
        {
            Off = 0x00,
            Color = 0x01,
            Breathing = 0x02,
            Morphing = 0x03,
            Spectrum = 0x04,
            Pulse = 0x05,
            StaticDefaultBlue = 0x07
        };

        public enum BacklitTempo : byte
        {
            High = 0x02,
            Medium = 0x01,
            Low = 0x00
        };

        public enum BacklitDuration : byte
        {
            Unlimited = 0x00
        };

        public enum ProfileNo : byte
        {
            Profile_1 = 0x01
        };

        /// <summary>
        /// The tempo values of the metadata's lighting capabilities.
        /// </summary>
        public enum Tempo_Level_Enum
        {
            LOW = 0,
            MED = 1,
            HIGH = 2
        };

        /// <summary>
        /// The levels LightingManager stores: -1 for full brightness, 0 for lights off; any other
        /// value is a dimmed level.
        /// </summary>
        public enum GlobalBrightnessLevel
        {
            Full = -1,
            Off = 0
        };

        /// <summary>
        /// The IDs of the predefined animations in the metadata.
        /// </summary>
        public enum PredefinedAnimationID
        {
            RainbowStrob = 1,
            BasicBreathing = 2,
            Spectrum = 3,
            SolidColorGreen = 4,
            SolidColorBlue = 5,
            PredefinedOff = 6
        };

        /// <summary>
        /// Laid out from response byte 5 onward: the headset's firmware version, the dongle's
        /// firmware version and the colour of the headset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct HeadsetDeviceInfo
        {
            public byte _fwVerByte0;
            public byte _fwVerByte1;
            public byte _rfDongleFWVerByte0;
            public byte _rfDongleFWVerByte1;
            public byte _skucolor;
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

        /// <summary>
        /// Every request uses this header: byte 0 is the report id (0), byte 1 the command, byte 2
        /// the subcommand, byte 3 the length. Writes use command 0x40 and reads 0xc0.
        /// </summary>
        private static IList<byte> createCommon(byte length, byte command, byte subCommand)
        {
            return new List<byte> { 0x00, command, subCommand, length };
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

        #endregion

        private static bool saveLEDAnimation(DeviceManager deviceManager, ProfileNo profileNo)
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
        /// Sends the mode, the colour code, brightness, tempo and duration, then the colours as
        /// R,G,B triples without their alpha byte. With bSave the save follows inside the same lock.
        /// </summary>
        private static bool setLEDAnimation(DeviceManager deviceManager, BacklitMode backlitMode, BacklitColor backlitColor, int brightness, BacklitTempo tempo, BacklitDuration duration, uint color1, uint color2, uint color3, bool bSave, ProfileNo profileNo)
        {
            var isSuccess = false;

            IList<byte> buffer = createCommon((byte)0x0e, (byte)0x40, (byte)0x10);
            buffer.Add(0x00);
            buffer.Add((byte)backlitMode);
            buffer.Add((byte)backlitColor);
            buffer.Add((byte)brightness);
            buffer.Add((byte)tempo);
            buffer.Add((byte)duration);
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
                    isSuccess = saveLEDAnimation(deviceManager, profileNo);
            }

            return isSuccess;
        }

        private static bool setCurrentProfileNumber(DeviceManager deviceManager, ProfileNo profileNo)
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
        /// Switches to the profile, then sends the animation. Single-colour modes send colors[0]
        /// without tempo, the three-colour modes colors[0] to colors[2], Spectrum no colour.
        /// </summary>
        public static bool SetAnimation(DeviceManager deviceManager, int brightness, uint[] colors, BacklitColor backlitColor, BacklitMode backlitMode, BacklitTempo tempo, BacklitDuration duration, bool bsave, ProfileNo profileNo)
        {
            bool isSuccess = setCurrentProfileNumber(deviceManager, profileNo);

            if (isSuccess)
            {
                switch (backlitMode)
                {
                    case BacklitMode.Off:
                    case BacklitMode.Color:
                    case BacklitMode.StaticDefaultBlue:
                        isSuccess = setLEDAnimation(deviceManager, backlitMode, backlitColor, brightness, BacklitTempo.Low, duration, colors[0], 0, 0, bsave, profileNo);
                        break;
                    case BacklitMode.Breathing:
                    case BacklitMode.Morphing:
                    case BacklitMode.Pulse:
                        isSuccess = setLEDAnimation(deviceManager, backlitMode, backlitColor, brightness, tempo, duration, colors[0], colors[1], colors[2], bsave, profileNo);
                        break;
                    case BacklitMode.Spectrum:
                        isSuccess = setLEDAnimation(deviceManager, backlitMode, backlitColor, brightness, tempo, duration, 0, 0, 0, bsave, profileNo);
                        break;
                }
            }
            return isSuccess;
        }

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
        /// The payload after byte 4 is copied to offset 0 so that it lines up with the first field
        /// of HeadsetDeviceInfo.
        /// </summary>
        public static bool GetDeviceInformation(DeviceManager deviceManager, out HeadsetDeviceInfo headsetDeviceInfo)
        {
            var isSuccess = false;
            headsetDeviceInfo = new HeadsetDeviceInfo();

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
                        Array.Copy(inData, 5, getCommonResponse, 0, 60);
                        logger?.WriteLine("GetDeviceInformation Success -> " + ArrayExtention.ByteArrayToHexString(inData));
                        headsetDeviceInfo = ArrayExtention.ToStruct<HeadsetDeviceInfo>(getCommonResponse);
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
                        // 0xcc in byte 5 is the only value read as connected.
                        isConnected = inData[5] == (byte)0xcc;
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
        /// Byte 5 is 1 when the headset is connected, byte 6 the maximum logged level, byte 7 1
        /// while charging, byte 8 1 when critical, byte 9 1 while quick charging and byte 11 the
        /// current level. A maximum of 10 or less caps the level, unless the critical flag is set.
        /// </summary>
        public static bool GetRFBatteryStatus(DeviceManager deviceManager, out bool isConnected, out int iBatteryLevel, out bool isBatteryCharging, out bool isBatteryCritical, out bool isBatteryQCCharging)
        {
            bool isSuccess = false;
            iBatteryLevel = 0;
            isConnected = false;
            isBatteryCharging = false;
            isBatteryCritical = false;
            isBatteryQCCharging = false;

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
                        isConnected = inData[5] == (byte)0x01;

                        iBatteryLevel = (int)inData[11];
                        if (inData[6] <= 10 && iBatteryLevel > inData[6])
                        {
                            iBatteryLevel = inData[6];
                        }

                        logger?.WriteLine("GetRFBatteryStatus() BatteryLevel = " + iBatteryLevel);

                        isBatteryCharging = inData[7] == (byte)0x01;

                        if (inData[8] == (byte)0x01)
                        {
                            isBatteryCritical = true;
                            iBatteryLevel = (int)inData[11];
                        }

                        isBatteryQCCharging = inData[9] == (byte)0x01;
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
        /// A response counts as the answer to a request only when it is 65 bytes and echoes the
        /// command in byte 1 and the subcommand in byte 2. Byte 6 equal to 0xfa marks a device-side
        /// failure, and the code logged for it is in byte 7.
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

        #region HidHelper

        /// <summary>
        /// Makes up to 6 write attempts, sleeping sleepTime ms before each. After a write it reads
        /// with a 500 ms timeout until a report echoes the command; a device-side failure or a read
        /// timeout goes on to a fresh write. Any exception ends all attempts and returns false.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte[] data, int sleepTime = 7)
        {
            return sendHid(deviceManager, data, out _, sleepTime);
        }

        private static bool sendHid(DeviceManager deviceManager, byte[] data, out byte[] inData, int sleepTime = 7)
        {
            inData = null;

            try
            {
                for (int i = 0; i < 6; ++i)
                {
                    Thread.Sleep(sleepTime);
                    bool isStatusFailed = false;

                    if (deviceManager.HidHelper.WriteData(data))
                    {
                        while (true)
                        {
                            var isDataToBeRead = deviceManager.HidHelper.ReadDataOverLapped(500, 65, out inData);
                            if (isDataToBeRead)
                            {
                                if (commonStatus(inData, data[1], data[2], out isStatusFailed))
                                {
                                    if (isStatusFailed)
                                    {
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
                                    logger?.WriteError("sendHid read again");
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

        /// <summary>
        /// Holds _deviceLock across several calls. It must be paired with UnLockDevice on the same
        /// thread, or Monitor.Exit throws.
        /// </summary>
        public static void LockDevice()
        {
            Monitor.Enter(_deviceLock);
        }

        public static void UnLockDevice()
        {
            Monitor.Exit(_deviceLock);
        }
    }
}
