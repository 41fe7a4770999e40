/*
 * Defines callback signatures for file-download completion, download progress percentage, and
 * metadata results that carry HTTP status codes.
 */
using System.Net;

namespace NorlaLia.Core.Common
{
    public delegate void DownloadFileCompleteEventHandler(object sender, string localDownloadFilePath, HttpStatusCode httpStatusCode);

    public delegate void DownloadFileProgressEventHandler(object sender, int progressPercentage);

    /// <summary>
    /// Hands back the raw bytes with an error string and the status code together.
    /// </summary>
    public delegate void DownloadMetaDataCompleteEventHandler(object sender, byte[] data, string errorString, HttpStatusCode httpStatusCode);
}
