// Stand-in for the maker's logging library (LoggerUtility), which is not part of this code base:
// the logger the plug-ins write their trace to.
namespace LoggerUtility
{
    public interface ILogger
    {
        void WriteLine(string message);

        // The AW320M's LightingDevice passes two more arguments (always null); they are accepted and not written.
        void WriteWarning(string message, object detail = null, object moreDetail = null);

        void WriteError(string message);
    }
}
