/*
 * Holds a list of AuthorizedDevice entries, which stays null until assigned.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Common
{
    public sealed class AuthorizedDeviceInfo
    {
        public IList<AuthorizedDevice> AuthorizedDevices { get; set; }
    }
}
