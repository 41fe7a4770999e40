// Stand-in for the maker's common library (NorlaLia_Common), which is not part of this code base:
// the registration contract that every plug-in's DeviceRegisterInfo implements.
using System;

namespace NorlaLia_Common
{
    public interface IDeviceRegisterInfo
    {
        int SupportedInterfaces { get; }
        int DeviceType { get; }
        string VID { get; }
        string PID { get; }
        string Model { get; }
        string Description { get; }
        Guid Id { get; }
        int SupportedKeyboardLayout { get; }
        object MeteData { get; }
    }
}
