/*
 * Call outcome code. Success is 0, so implicit numbering makes CommandRetry 4.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum Result
    {
        Success = 0,
        Failure,
        ErrorNoInit,
        NotSupported,
        CommandRetry
    }
}
