// Stand-in for the maker's common library (NorlaLia_Common), which is not part of this code base:
// the keyboard families that the Durotan's SettingsDevice tells apart by PID. A keyboard it does not name (Tully)
// keeps the default, Unknown.
namespace NorlaLia_Common
{
    public enum KeyboardType
    {
        Unknown,
        Durotan,
        Uranium,
        Pulsar,
        Vitron,
        TKL
    }
}
