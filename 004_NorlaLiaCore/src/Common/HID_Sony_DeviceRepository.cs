namespace NorlaLia.Core.Common
{
    using global::NorlaLia.Core.Device.CYRODEX;
    using System;

    /// <summary>
    /// Event handler signatures for file and metadata downloads, reporting the HTTP status of each.
    /// </summary>
    public delegate void DownloadFileCompleteEventHandler(object sender, String localDownloadFilePath, System.Net.HttpStatusCode httpStatusCode);
    public delegate void DownloadFileProgressEventHandler(object sender, int progressPercentage);
    public delegate void DownloadMetaDataCompleteEventHandler(object sender, Byte[] data, String errorString, System.Net.HttpStatusCode httpStatusCode);
}
