namespace NorlaLia.Core.Common
{
    /// <summary>
    /// A command queued for the repository's background thread: what to do and the DeviceInfo it
    /// is done for.
    /// </summary>
    public class APICommand
    {
        public APICommand(APICommandType commandType, object parameter)
        {
            CommandType = commandType;
            Parameter = parameter;
        }

        public APICommandType CommandType { get; }

        public object Parameter { get; }
    }
}
