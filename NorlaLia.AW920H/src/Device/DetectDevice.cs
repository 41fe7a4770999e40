namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Identifies the supported device by its USB ids.
    /// </summary>
    internal static class DetectDevice
    {
        /// <summary>
        /// Check if this is our device or not. 
        /// </summary>
        /// <param name="vid"> Vendor id.</param>
        /// <param name="pid">PRoduct id.</param>
        /// <param name="connectionMode">Connection mode</param>
        /// <param name="inReportSize"> In report </param>
        /// <param name="outReportSize"> out report </param>
        /// <returns> return value      
        /// False for another device , True for our device 
        /// </returns>
        public static bool isOurDevice(ushort vid, ushort pid, out ushort connectionMode, ushort inReportSize = 0, ushort outReportSize = 0)
        {
            // Zero is returned as the mode whenever the method returns false.
            connectionMode = 0;
            // Only this vendor id is accepted; any other vid returns false whatever the pid or
            // report sizes.
            if (vid == 0x413C)
            {
                //Evaluate based on PID.
                //Scenario dongle in pairing mode
                if ((pid == 0xA515 || pid == 0xA516) && inReportSize == 62 && outReportSize == 62)
                {
                    // Mode 1: the pid must match and both report sizes must be exactly 62, so the
                    // defaults of 0 never match here.
                    connectionMode = 1;
                    return true;
                }
                

                //Scenario headset connected via BT 
                if(pid == 0xA514 && inReportSize == 0 && outReportSize == 0)
                {
                    // Mode 2 needs both report sizes left at 0, which is what callers get by
                    // omitting the optional arguments.
                    connectionMode = 2;
                    return true;
                }
            }

            // Covers a known vid whose pid and size pair matches neither rule, for example 0xA514
            // with 62-byte reports.
            return false;
        }
    }
}
