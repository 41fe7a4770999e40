/*
 * Builds fixed-size 65-byte HID output reports for a mouse and exchanges them through
 * DeviceManager.HidHelper. Most requests share one frame: report id 0, a length byte, marker 0x5a,
 * command, subcommand, payload, end byte 0xa5, then zero padding. The sendHid variants write a
 * request and poll for a reply that echoes its command and subcommand. Public methods build a
 * request and then hold the single static _deviceLock for the whole write-and-poll exchange. Two
 * overloads only parse a report the caller already received, and the nested enums and classes
 * supply the raw payload byte values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorlaLia.Core.Common;
using System.Collections;
using LoggerUtility;

namespace NorlaLia.Core.Device
{
    internal static class MouseDevice
    {
        #region utility
        /// <summary>
        /// The top (alpha) byte is dropped: 0x80FF8000 gives r = 0xFF, g = 0x80, b = 0x00.
        /// </summary>
        private static void convertARGBToRGBByte(uint color, out byte r, out byte g, out byte b)
        {
            r = (byte)((color & 0x00ff0000) >> 16);
            g = (byte)((color & 0x0000ff00) >> 8);
            b = (byte)((color & 0x000000ff) >> 0);
        }
        /// <summary>
        /// The caller supplies length, which must count the bytes from the 0x5a marker through the
        /// 0xa5 end byte. For example, a welcome-mode request has 3 header bytes, 1 payload byte
        /// and the end byte, so its length is 5; nothing here checks it.
        /// </summary>
        private static IList<byte> createCommon(byte length, byte command, byte subCommand)
        {
            return new List<byte>()
            {
                0x00,           // [0] ReportId
                length,         // [1] length
                0x5a,           // [2] common
                command,        // [3] command
                subCommand      // [4] subCommand
            };
        }
        /// <summary>
        /// Appends the end byte, then Array.Resize pads the buffer with zeros to exactly 65 bytes;
        /// a longer list would be cut to 65.
        /// </summary>
        private static byte[] finlizeCommon(IList<byte> data)
        {
            data.Add(0xa5);  // [x] end code

            byte[] command = data.ToArray();
            Array.Resize(ref command, 65);
            return command;
        }
        /// <summary>
        /// A reply matches when it is 65 bytes, carries 0xa5 at index 2 and echoes the request's
        /// command and subcommand. The return value only says the reply matches; isFailed
        /// separately reports byte 5 == 0xe0.
        /// </summary>
        private static bool commonStatus(byte[] data, byte command, byte subCommand, out bool isFailed)
        {
            isFailed = false;
            if ((data.Length == 65) &&
                (data[2] == 0xa5) &&
                (data[3] == command) &&
                (data[4] == subCommand))
            {
                // Any byte-5 value other than 0xe0 counts as success.
                if (data[5] == 0xe0)
                {
                    isFailed = true;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same check, except byte 3 may equal either command or altCommand. Only ResetDefaults
        /// uses this, passing 0x17.
        /// </summary>
        private static bool commonStatus(byte[] data, byte command, byte altCommand, byte subCommand, out bool isFailed)
        {
            isFailed = false;
            if ((data.Length == 65) &&
                (data[2] == 0xa5))
            {
                if ((data[3] == command) || (data[3] == altCommand))
                {
                    if (data[4] == subCommand)
                    {
                        if (data[5] == 0xe0)
                        {
                            isFailed = true;
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Sleeps once before writing, then reads up to 200 times with a sleep before each read.
        /// Reports that do not match are skipped, so the worst case is about 201 × sleepTime
        /// (roughly 2 s at the default of 10 ms). It returns false on a write failure, a read
        /// failure, a timeout, any exception, or a matching reply whose byte 5 is 0xe0.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte[] data, int sleepTime = 10)
        {
            try
            {
                Thread.Sleep(sleepTime);
                if (deviceManager.HidHelper.WriteData(data))
                {
                    // The loop bound is the timeout: 200 polls, not a wall-clock limit.
                    for (int i = 0; i < 200; i++)
                    {
                        Thread.Sleep(sleepTime);
                        byte[] inData;

                        // A failed read ends polling at once and the method returns false.
                        if (!deviceManager.HidHelper.ReadData(65, out inData)) { break; }

                        bool failed;
                        // The request's own bytes 3 and 4 are the command and subcommand the reply
                        // must echo.
                        if (commonStatus(inData, data[3], data[4], out failed))
                        {
                            return !failed;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Same write-and-poll as the basic overload, but a reply echoing altCommand in byte 3 is
        /// also accepted.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte altCommand, byte[] data, int sleepTime = 10)
        {
            try
            {
                Thread.Sleep(sleepTime);
                if (deviceManager.HidHelper.WriteData(data))
                {
                    for (int i = 0; i < 200; i++)
                    {
                        Thread.Sleep(sleepTime);
                        byte[] inData;

                        if (!deviceManager.HidHelper.ReadData(65, out inData)) { break; }

                        bool failed;
                        if (commonStatus(inData, data[3], altCommand, data[4], out failed))
                        {
                            return !failed;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Same exchange, but it hands back the last report read. On success inData is the matching
        /// reply; on a timeout it holds the last non-matching report, and it stays null if no read
        /// happened.
        /// </summary>
        private static bool sendHid(DeviceManager deviceManager, byte[] data, out byte[] inData, int sleepTime = 10)
        {
            inData = null;
            try
            {
                Thread.Sleep(sleepTime);
                if (deviceManager.HidHelper.WriteData(data))
                {
                    for (int i = 0; i < 200; i++)
                    {
                        Thread.Sleep(sleepTime);
                        if (!deviceManager.HidHelper.ReadData(65, out inData)) { break; }

                        bool failed;
                        if (commonStatus(inData, data[3], data[4], out failed))
                        {
                            return !failed;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Writes every report back to back and stops with false at the first failed write. Only
        /// then does it poll for one reply matching the first report's command and subcommand. An
        /// empty list leaves writed false and returns false without indexing dataList[0].
        /// </summary>
        private static bool sendHidList(DeviceManager deviceManager, IList<byte[]> dataList, int sleepTime = 10)
        {
            try
            {
                bool writed = false;
                foreach (var data in dataList)
                {
                    Thread.Sleep(sleepTime);
                    writed = deviceManager.HidHelper.WriteData(data);
                    if (!writed) { return false; }
                }
                if (writed)
                {

                    for (int i = 0; i < 200; i++)
                    {
                        Thread.Sleep(sleepTime);
                        byte[] inData;

                        if (!deviceManager.HidHelper.ReadData(65, out inData)) { break; }

                        bool failed;
                        if (commonStatus(inData, dataList[0][3], dataList[0][4], out failed))
                        {
                            return !failed;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        #endregion

        #region command
        /// <summary>
        /// Command 1, subcommand 0, with one option byte.
        /// </summary>
        private static byte[] createWelcomeModeCommand(WelcomeModeOption option)
        {
            var command = createCommon(5, 1, 0);
            command.Add((byte)option);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 3, subcommand 0, with three RGB triples, 9 payload bytes in color0, color1,
        /// color2 order.
        /// </summary>
        private static byte[] createSetLEDColorCommand(uint color0, uint color1, uint color2)
        {
            var command = createCommon(13, 03, 00);
            byte r, g, b;

            convertARGBToRGBByte(color0, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            convertARGBToRGBByte(color1, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            convertARGBToRGBByte(color2, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 3, subcommand 4: six enum bytes in the fixed order mode, type, color, tempo,
        /// duration, option.
        /// </summary>
        private static byte[] createSetBacklitModeStatic(BacklitMode mode, BacklitType type, BacklitColor color, BacklitTempo tempo, BacklitDuration duration, BacklitOption option)
        {
            var command = createCommon(10, 03, 04);

            command.Add((byte)mode);
            command.Add((byte)type);
            command.Add((byte)color);
            command.Add((byte)tempo);
            command.Add((byte)duration);
            command.Add((byte)option);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 3, subcommand 1: a single RGB triple.
        /// </summary>
        private static byte[] createSetSignleColor(uint color)
        {
            var command = createCommon(7, 03, 01);
            byte r, g, b;
            convertARGBToRGBByte(color, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 3, subcommand 2: two RGB triples.
        /// </summary>
        private static byte[] createSetTwoColor(uint color0, uint color1)
        {
            var command = createCommon(10, 03, 02);
            byte r, g, b;

            convertARGBToRGBByte(color0, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            convertARGBToRGBByte(color1, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 3, subcommand 3: seven RGB triples (21 bytes), so the length byte is 3 + 21 + 1
        /// = 25.
        /// </summary>
        private static byte[] createSetRainbowColor(uint color0, uint color1, uint color2, uint color3, uint color4, uint color5, uint color6)
        {
            var command = createCommon(25, 03, 03);
            byte r, g, b;

            // rainbow 0
            convertARGBToRGBByte(color0, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 1
            convertARGBToRGBByte(color1, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 2
            convertARGBToRGBByte(color2, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 3
            convertARGBToRGBByte(color3, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 4
            convertARGBToRGBByte(color4, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 5
            convertARGBToRGBByte(color5, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            // rainbow 6
            convertARGBToRGBByte(color6, out r, out g, out b);
            command.Add(r);
            command.Add(g);
            command.Add(b);

            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 21, subcommand 0: a reserved byte followed by 13 slots for button ids 0 to 12. A
        /// button with no entry gets SwitchCodeType.Default. For a duplicated id the first entry
        /// wins, and ids of 13 or more are ignored.
        /// </summary>
        private static byte[] createSwitchCodeSetCommand(IList<MacroData> macroDataList)
        {
            var command = createCommon(18, 21, 00);
            command.Add((byte)0);   // reserved
            for (int i = 0; i < 13; i++)
            {
                var macroData = macroDataList.FirstOrDefault(a => (a._buttonId == i));
                if (macroData != null)
                {
                    command.Add((byte)macroData._switchCode);
                }
                else
                {
                    command.Add((byte)SwitchCodeType.Default);
                }
            }

            return finlizeCommon(command);
        }
        /// <summary>
        /// Returns a framed header report followed by raw data reports. The header carries the
        /// button id and the byte count of the key stream as little-endian. The stream is 3 bytes
        /// per entry, type then data0 then data1, and is capped at 200 entries, which is 600 bytes.
        /// The data reports are not framed by finlizeCommon and have no end byte. An empty list
        /// yields only the header, with length 0.
        /// </summary>
        private static IList<byte[]> createSetMacroKeyCommand(MacroData macroData)
        {
            var byteArrayList = new List<byte[]>();
            var command = createCommon(8, 33, 00);
            command.Add(0x00);  // ATCualster 

            command.Add(macroData._buttonId);

            ushort length = (ushort)(macroData._macroKeyDataList.Count * 3);
            // This cap and the 200-entry cap below keep the announced length equal to the bytes
            // actually sent.
            if (length > 600) { length = 600; }
            command.Add((byte)(length & 0xFF));
            command.Add((byte)((length >> 8) & 0xFF));

            byteArrayList.Add(finlizeCommon(command));

            var dataList = new List<byte>();
            int no = 0;
            foreach (var data in macroData._macroKeyDataList)
            {
                dataList.Add((byte)data._type);
                dataList.Add(data._data0);
                dataList.Add(data._data1);
                no++;
                // Entries past the 200th are dropped.
                if (no >= 200) { break; }
            }

            // Starting at -1 makes the first byte land at index 0 and open the first data report.
            int byteLength = -1;
            byte cnt = 0;
            byte[] macroKeyCommand = null;

            foreach (var dataByte in dataList)
            {
                byteLength++;
                // Data goes into indexes 6 to 64, so each report holds 59 bytes. A 600-byte stream
                // needs 11 reports, and the last one carries 10 bytes.
                if (byteLength >= 65)
                {
                    byteLength = 0;
                }
                if (byteLength == 0)
                {
                    macroKeyCommand = new byte[65];
                    byteArrayList.Add(macroKeyCommand);
                    macroKeyCommand[0] = 0x00;  // reportId
                    macroKeyCommand[1] = 0x00;  // length
                    macroKeyCommand[2] = 0x5a;  // common
                    macroKeyCommand[3] = 33;    // command
                    macroKeyCommand[4] = 0x00;  // subCommand
                    // cnt numbers the data reports 0, 1, 2, and so on, so the device can order
                    // them.
                    macroKeyCommand[5] = cnt;   // cnt
                    cnt++;
                    byteLength = 6;
                }
                macroKeyCommand[byteLength] = dataByte;
                // Rewritten after every byte, so it ends as the last used index minus 1, counting
                // from the 0x5a marker. For example, 10 bytes at indexes 6 to 15 leave 14.
                macroKeyCommand[1] = (byte)(byteLength - 1);
            }

            return byteArrayList;
        }
        /// <summary>
        /// Command 33, subcommand 1, with a reserved byte and the button id.
        /// </summary>
        private static byte[] createReadMacroKeyCommand(MacroData macroData)
        {
            var command = createCommon(6, 33, 01);
            command.Add(0x00);  // ATCualster
            command.Add(macroData._buttonId);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 33, subcommand 2: a reserved byte, then 8 flags for button ids 3 to 10. A flag
        /// is 1 when any entry exists for that id, whatever its switch code. Entries for ids 3 and
        /// 5 give 1,0,1,0,0,0,0,0.
        /// </summary>
        private static byte[] createMacroKeySetCommand(IList<MacroData> macroDataList)
        {
            var command = createCommon(13, 33, 02);
            command.Add(0x00);  // ATCualster
            for (int i = 3; i < 11; i++)
            {
                var macroData = macroDataList.FirstOrDefault(a => (a._buttonId == i));
                if (macroData != null)
                {
                    command.Add(0x01);
                }
                else
                {
                    command.Add(0x00);
                }
            }

            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 23, subcommand 0, with no payload.
        /// </summary>
        private static byte[] createButtonStatusReadCommand()
        {
            return finlizeCommon(createCommon(4, 23, 00));
        }
        /// <summary>
        /// Command 17, subcommand 0, with one rate byte.
        /// </summary>
        private static byte[] createSetReportRateCommand(ReportRate reportRate)
        {
            var command = createCommon(5, 17, 00);
            command.Add((byte)reportRate);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 2, subcommand 0: the timer byte, then the lighting byte.
        /// </summary>
        private static byte[] createSetSleepLightingCommand(SleepTimer sleepTimer, SleepLighting sleepLighting)
        {
            var command = createCommon(6, 2, 00);
            command.Add((byte)sleepTimer);
            command.Add((byte)sleepLighting);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 20, subcommand 2. SensorParameterRead takes the four values from reply bytes 6
        /// to 9.
        /// </summary>
        private static byte[] createSensorParameterReadCommand()
        {
            return finlizeCommon(createCommon(4, 20, 02));
        }
        /// <summary>
        /// Command 20, subcommand 1: the four bytes in the same order the read returns them.
        /// </summary>
        private static byte[] createSensorParameterWriteCommand(byte rpth, byte rmsq, byte asEn, byte liftNo)
        {
            var command = createCommon(08, 20, 01);
            command.Add(rpth);
            command.Add(rmsq);
            command.Add(asEn);
            command.Add(liftNo);
            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 18, subcommand 2: one byte per slot, 1 when enabled and 0 when not.
        /// </summary>
        private static byte[] createSetDpiEnableCommand(bool dpi1Enabled, bool dpi2Enabled, bool dpi3Enabled, bool dpi4Enabled, bool dpi5Enabled)
        {
            var command = createCommon(9, 18, 2);

            command.Add(dpi1Enabled ? (byte)1 : (byte)0);
            command.Add(dpi2Enabled ? (byte)1 : (byte)0);
            command.Add(dpi3Enabled ? (byte)1 : (byte)0);
            command.Add(dpi4Enabled ? (byte)1 : (byte)0);
            command.Add(dpi5Enabled ? (byte)1 : (byte)0);

            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 18, subcommand 0: the slot index, then the X and Y bytes exactly as given.
        /// </summary>
        private static byte[] createSetDpiCommand(DpiNo dpiNo, byte dpiX, byte dpiY)
        {
            var command = createCommon(7, 18, 0);
            command.Add((byte)dpiNo);
            command.Add(dpiX);
            command.Add(dpiY);

            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 16, subcommand 0, with a fixed five-byte payload.
        /// </summary>
        private static byte[] createResetDefaultsCommand()
        {
            var command = createCommon(9, 16, 0);
            command.Add((byte)0x52);
            command.Add((byte)0x65);
            command.Add((byte)0x73);
            command.Add((byte)0x65);
            command.Add((byte)0x74);

            return finlizeCommon(command);
        }
        /// <summary>
        /// Command 20, subcommand 0, with no payload.
        /// </summary>
        private static byte[] createSensorCalibrationCommand()
        {
            return finlizeCommon(createCommon(4, 20, 0));
        }
        #endregion

        #region Exposed API
        /// <summary>
        /// The request is built outside the lock. Holding the lock across the write and the poll
        /// keeps another call from this class from reading this call's reply.
        /// </summary>
        public static bool SetWelcomeMode(DeviceManager deviceManager, WelcomeModeOption option)
        {
            var data = createWelcomeModeCommand(option);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        public static bool SetLEDColor(DeviceManager deviceManager, uint color0, uint color1, uint color2)
        {
            var data = createSetLEDColorCommand(color0, color1, color2);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        /// <summary>
        /// Sends nothing and returns false when colors is null, when backlitColor is Off, or when
        /// there are too few colors: 1 for Single, 2 for TwoColor, 7 for Rainbow. Extra colors are
        /// ignored, so TwoColor with three colors uses the first two.
        /// </summary>
        public static bool SetAnimationStatic(DeviceManager deviceManager, uint[] colors, BacklitColor backlitColor, BacklitMode backlitMode, BacklitTempo tempo, BacklitDuration duration)
        {
            byte[] data;
            if (colors != null)
            {
                if (backlitColor == BacklitColor.Single && colors.Length >= 1)
                {
                    data = createSetSignleColor(colors[0]);
                }
                else if (backlitColor == BacklitColor.TwoColor && colors.Length >= 2)
                {
                    data = createSetTwoColor(colors[0], colors[1]);
                }
                else if (backlitColor == BacklitColor.Rainbow && colors.Length >= 7)
                {
                    data = createSetRainbowColor(colors[0], colors[1], colors[2], colors[3], colors[4], colors[5], colors[6]);
                }
                else
                {
                    return false;               // illegal
                }
            }
            else
            {
                return false;
            }
            lock (_deviceLock)
            {
                // The mode report goes out only after the device accepts the colors, and both
                // reports are sent under one lock.
                if (sendHid(deviceManager, data, 10))
                {
                    // Type and option are always Static and Enable here, and only mode, color,
                    // tempo and duration come from the caller.
                    data = createSetBacklitModeStatic(backlitMode, BacklitType.Static, backlitColor, tempo, duration, BacklitOption.Enable);
                    return sendHid(deviceManager, data, 10);
                }
            }
            return false;
        }
        /// <summary>
        /// Order matters: the switch-code table goes first, then the key stream for each
        /// Default-coded entry, then the enable flags. If the table is rejected, nothing else is
        /// sent. The stream sends do not affect the return value, which comes from the final flags
        /// request alone. macroDataList must not be null.
        /// </summary>
        public static bool SetMacroKey(DeviceManager deviceManager, IList<MacroData> macroDataList)
        {
            byte[] data;
            bool writed = false;

            data = createSwitchCodeSetCommand(macroDataList);
            lock (_deviceLock)
            {
                if (sendHid(deviceManager, data, 10))
                {
                    foreach (var macroData in macroDataList)
                    {
                        if (macroData._switchCode == SwitchCodeType.Default)
                        {
                            var macroDataBuffer = createSetMacroKeyCommand(macroData);
                            sendHidList(deviceManager, macroDataBuffer, 10);
                        }
                    }
                    data = createMacroKeySetCommand(macroDataList);
                    writed = sendHid(deviceManager, data, 10);
                }
            }
            return writed;
        }

        /// <summary>
        /// The lock is static, so requests are serialized across every DeviceManager that uses this
        /// class.
        /// </summary>
        private static object _deviceLock = new object();
        /// <summary>
        /// Reply byte 6 == 0x01 sets is6Keys, and byte 7 is returned as dpiNo. With a sleepTime of
        /// 1000 ms, a silent device can hold the lock for about 201 s. On failure the outputs stay
        /// false and 0.
        /// </summary>
        public static bool ButtonStatuRead(DeviceManager deviceManager, out bool is6Keys, out byte dpiNo)
        {
            is6Keys = false;
            dpiNo = 0;

            var data = createButtonStatusReadCommand();
            byte[] inData;
            lock (_deviceLock)
            {
                if (sendHid(deviceManager, data, out inData, 1000))
                {
                    if (inData != null)
                    {
                        if (inData.Length == 65)
                        {
                            if (inData[6] == (byte)0x01)
                            {
                                is6Keys = true;
                            }
                            dpiNo = inData[7];
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Parses a report the caller already has and does no I/O. It requires length byte 0x09,
        /// 0xa5 at index 2, and command 0x17 (23, the status-read command) with subcommand 0.
        /// </summary>
        public static bool ButtonStatuRead(DeviceManager deviceManager, byte[] inData, out bool is6Keys, out byte dpiNo)
        {
            is6Keys = false;
            dpiNo = 0;

            if (inData != null)
            {
                if ((inData.Length == 65) && (inData[1] == (byte)0x09) &&
                    (inData[2] == (byte)0xa5) && (inData[3] == (byte)0x17) && (inData[4] == (byte)0x00))
                {
                    if (inData[6] == (byte)0x01)
                    {
                        is6Keys = true;
                    }
                    dpiNo = inData[7];
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Parses a report that is already in hand. It requires length 0x11 (3 header bytes + 13
        /// flags + end byte = 17), command 0x15 (21) and subcommand 2. Bytes 5 to 17 map to buttons
        /// 0 to 12, and only an exact 0x01 counts as true.
        /// </summary>
        public static bool ButtonVendorRead(DeviceManager deviceManager, byte[] inData, out bool isButton0, out bool isButton1, out bool isButton2, out bool isButton3, out bool isButton4, out bool isButton5, out bool isButton6, out bool isButton7, out bool isButton8, out bool isButton9, out bool isButton10, out bool isButton11, out bool isButton12)
        {
            isButton0 = isButton1 = isButton2 = isButton3 = isButton4 = isButton5 = isButton6 = isButton7 = isButton8 = isButton9 = isButton10 = isButton11 = isButton12 = false;
            if (inData != null)
            {
                if ((inData.Length == 65) && (inData[1] == (byte)0x11) &&
                    (inData[2] == (byte)0xa5) && (inData[3] == (byte)0x15) && (inData[4] == (byte)0x02))
                {
                    isButton0 = (inData[5] == (byte)0x01);
                    isButton1 = (inData[6] == (byte)0x01);
                    isButton2 = (inData[7] == (byte)0x01);
                    isButton3 = (inData[8] == (byte)0x01);
                    isButton4 = (inData[9] == (byte)0x01);
                    isButton5 = (inData[10] == (byte)0x01);
                    isButton6 = (inData[11] == (byte)0x01);
                    isButton7 = (inData[12] == (byte)0x01);
                    isButton8 = (inData[13] == (byte)0x01);
                    isButton9 = (inData[14] == (byte)0x01);
                    isButton10 = (inData[15] == (byte)0x01);
                    isButton11 = (inData[16] == (byte)0x01);
                    isButton12 = (inData[17] == (byte)0x01);
                    return true;
                }
            }
            return false;
        }
        public static bool SetReportRate(DeviceManager deviceManager, ReportRate reportRate)
        {
            var data = createSetReportRateCommand(reportRate);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        public static bool SetSleepLighting(DeviceManager deviceManager, SleepTimer sleepTimer, SleepLighting sleepLighting)
        {
            var data = createSetSleepLightingCommand(sleepTimer, sleepLighting);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        /// <summary>
        /// On success the outputs are reply bytes 6 to 9; on any failure all four stay 0.
        /// </summary>
        public static bool SensorParameterRead(DeviceManager deviceManager, out byte rpth, out byte rmsq, out byte asEn, out byte liftNo)
        {
            rpth = rmsq = asEn = liftNo = 0;
            byte[] inData;
            var data = createSensorParameterReadCommand();
            lock (_deviceLock)
            {
                if (sendHid(deviceManager, data, out inData, 10))
                {
                    if (inData != null)
                    {
                        if (inData.Length == 65)
                        {
                            rpth = inData[6];
                            rmsq = inData[7];
                            asEn = inData[8];
                            liftNo = inData[9];
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public static bool SensorParameterWrite(DeviceManager deviceManager, byte rpth, byte rmsq, byte asEn, byte liftNo)
        {
            var data = createSensorParameterWriteCommand(rpth, rmsq, asEn, liftNo);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        public static bool SetDpiEnable(DeviceManager deviceManager, bool dpi1Enabled, bool dpi2Enabled, bool dpi3Enabled, bool dpi4Enabled, bool dpi5Enabled)
        {
            var data = createSetDpiEnableCommand(dpi1Enabled, dpi2Enabled, dpi3Enabled, dpi4Enabled, dpi5Enabled);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        public static bool SetDpi(DeviceManager deviceManager, DpiNo dpiNo, byte dpiX, byte dpiY)
        {
            var data = createSetDpiCommand(dpiNo, dpiX, dpiY);
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        public static bool ResetDefaults(DeviceManager deviceManager)
        {
            var data = createResetDefaultsCommand();
            lock (_deviceLock)
            {
                // A reply echoing command 16 or 0x17 with subcommand 0 is accepted as the reset's
                // answer.
                return sendHid(deviceManager, 0x17, data, 10);
            }
        }
        public static bool SensorCalibration(DeviceManager deviceManager)
        {
            var data = createSensorCalibrationCommand();
            lock (_deviceLock)
            {
                return sendHid(deviceManager, data, 10);
            }
        }
        /// <summary>
        /// Sent as the raw option byte.
        /// </summary>
        public enum WelcomeModeOption : byte
        {
            Spectrum = 0,
            Disable = 1,
            None = 2
        }
        /// <summary>
        /// Values run 0 to 12, the same range as the 13 switch-code slots and the 13 vendor button
        /// flags.
        /// </summary>
        public enum MouseButtonId : int
        {
            Left = 0,
            Right,
            Middle,
            Forward,
            Backward,
            Game1,
            Game2,
            Game3,
            Game4,
            Game9,
            Game10,
            LeftTilt,
            RightTilt
        }
        /// <summary>
        /// Cast straight to the mode byte in the backlit-mode request.
        /// </summary>
        public enum BacklitMode : byte
        {
            ShowDPIOnly = 0,
            Pulsing,
            Breathing,
            Morphing,
            Spectrum,
            Rotary,
            FireWork,
            RotaryCW,
            RotaryRainbow,
            Color
        }
        /// <summary>
        /// Only Static is used, in SetAnimationStatic.
        /// </summary>
        enum BacklitType : byte
        {
            Static = 0,
            KeyPress
        }
        /// <summary>
        /// Selects the color subcommand in SetAnimationStatic. Off has no color report there, so it
        /// returns false.
        /// </summary>
        public enum BacklitColor : byte
        {
            Off = 0,
            Single,
            TwoColor,
            Rainbow
        }
        public enum BacklitTempo : byte
        {
            High = 0,
            Medium,
            Low
        }
        /// <summary>
        /// The values are not contiguous and are sent as-is.
        /// </summary>
        public enum BacklitDuration : byte
        {
            Unlimited = 0,
            Low = 3,
            Medium = 5,
            High = 8
        }
        enum BacklitOption : byte
        {
            Disable = 0,
            Enable
        }
        /// <summary>
        /// Default is both the value unlisted buttons get and the value that triggers a key-stream
        /// upload in SetMacroKey.
        /// </summary>
        public enum SwitchCodeType : byte
        {
            Default = 0,
            Vendor,
            Sniper
        }
        /// <summary>
        /// Each break value is its make value with bit 0x80 set, for example 0x81 = 0x01 | 0x80.
        /// </summary>
        public enum MacroKeyDataType : byte
        {
            NormalKeyMake = 1,
            NormalKeyBreak = 0x81,
            HotKeyMake = 0x02,
            HotKeyBreak = 0x82,
            MouseButtonMake = 0x03,
            MouseButtonBreak = 0x83,
            Delay = 0x0f,
            End = 0x00
        }
        /// <summary>
        /// One button's settings; _macroKeyDataList starts empty and only its first 200 entries are
        /// sent.
        /// </summary>
        public class MacroData
        {
            public byte _buttonId;
            public SwitchCodeType _switchCode;
            public List<MacroKeyData> _macroKeyDataList = new List<MacroKeyData>();
            public MacroData(byte buttonId, SwitchCodeType switchCode)
            {
                _buttonId = buttonId;
                _switchCode = switchCode;
            }
        }
        /// <summary>
        /// One 3-byte entry of the key stream: type, then two data bytes whose meaning depends on
        /// the type.
        /// </summary>
        public class MacroKeyData
        {
            public MacroKeyDataType _type;
            public byte _data0;
            public byte _data1;
            /// <summary>
            /// The value is truncated, divided by 50 and stored little-endian. 120 gives 2, while
            /// 30 gives 0, which is raised to 1 because it is positive. Exactly 0 stays 0.
            /// </summary>
            public void SetDelay(double delay)
            {
                _type = MacroKeyDataType.Delay;
                ushort delayLength = (ushort)((ushort)delay / 50);
                if ((delayLength == 0) && (delay > 0))
                {
                    delayLength = 1;
                }
                _data0 = (byte)(delayLength & 0xFF);
                _data1 = (byte)((delayLength >> 8) & 0xFF);
            }
            public void SetEnd()
            {
                _type = MacroKeyDataType.End;
                _data0 = 0x00;
                _data1 = 0x00;
            }
            /// <summary>
            /// virtualKey indexes the 256-entry table, so values of 256 or more throw
            /// IndexOutOfRangeException.
            /// </summary>
            public void SetNormalKeyMake(ushort virtualKey)
            {
                _type = MacroKeyDataType.NormalKeyMake;
                _data0 = WindowsVirtualKeyToHidTable[virtualKey];
                _data1 = 0x00;
            }
            /// <summary>
            /// Same lookup and range rule as the make setter; only the type byte differs.
            /// </summary>
            public void SetNormalKeyBreak(ushort virtualKey)
            {
                _type = MacroKeyDataType.NormalKeyBreak;
                _data0 = WindowsVirtualKeyToHidTable[virtualKey];
                _data1 = 0x00;
            }
        }
        /// <summary>
        /// Sent as the raw rate byte.
        /// </summary>
        public enum ReportRate : byte
        {
            MS_1 = 0x00,        // 1ms
            MS_2 = 0x01,        // 2ms
            MS_3 = 0x02,        // 3ms
            MS_4 = 0x03,        // 4ms
            MS_5 = 0x04,        // 5ms
            MS_6 = 0x05,        // 6ms
            MS_7 = 0x06,        // 7ms
            MS_8 = 0x07,        // 8ms
        }
        /// <summary>
        /// Sent as the timer byte before the lighting byte.
        /// </summary>
        public enum SleepTimer : byte
        {
            Disable = 0x00,     // Disable
            Mins_10 = 0x01,     // 10mins
            Mins_15 = 0x02,     // 15mins
            Mins_30 = 0x03,     // 30mins
            Mins_45 = 0x04,     // 45mins
            Mins_60 = 0x05,     // 60mins
            Mins_90 = 0x06      // 90mins
        }
        public enum SleepLighting : byte
        {
            GoDark = 0x00,      // Go Dark
            Breathing           // Light with breathing
        }

        /// <summary>
        /// The slot index byte, 0 to 4.
        /// </summary>
        public enum DpiNo : byte
        {
            Dpi_1 = 0,
            Dpi_2 = 1,
            Dpi_3 = 2,
            Dpi_4 = 3,
            Dpi_5 = 4
        }
        /// <summary>
        /// 256 entries indexed by virtual-key value and read only by SetNormalKeyMake and
        /// SetNormalKeyBreak.
        /// </summary>
        static byte[] WindowsVirtualKeyToHidTable = new byte[]{
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x2a, 0x2b, 0xff, 0xff, 0xff, 0x28, 0xff, 0xff,
            0xe1, 0xe0, 0xe2, 0x48, 0x39, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x29, 0xff, 0xff, 0xff, 0xff,
            0x2c, 0x4b, 0x4e, 0x4d, 0x4a, 0x50, 0x52, 0x4f, 0x51, 0xff, 0xff, 0xff, 0x46, 0x49, 0x4c, 0xff,
            0x27, 0x1e, 0x1f, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xff, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10, 0x11, 0x12,
            0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0xe3, 0xe7, 0xff, 0xff, 0xff,
            0x62, 0x59, 0x5a, 0x5b, 0x5c, 0x5d, 0x5e, 0x5f, 0x60, 0x61, 0x55, 0x57, 0xff, 0x56, 0x63, 0x54,
            0x3a, 0x3b, 0x3c, 0x3d, 0x3e, 0x3f, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x68, 0x69, 0x6a, 0x6b,
            0x6c, 0x6d, 0x6e, 0x6f, 0x70, 0x71, 0x72, 0x73, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0x53, 0x47, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x33, 0x2e, 0x36, 0x2d, 0x37, 0x38,
            0x35, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x2f, 0x31, 0x30, 0x34, 0xff,
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
            0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
        };
        #endregion
    }
}
