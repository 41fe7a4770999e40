/*
 * Fetches update metadata and firmware files over HTTP for one vendor and product ID pair. The
 * constructor fixes the metadata address and switches to a test server when a registry flag asks
 * for it. Start creates the two web clients and a timer that requests the metadata 30 seconds
 * later and every two hours after that. Stop cancels and disposes all of them. Downloads run
 * asynchronously, and their outcome is reported only through the three events, with the server's
 * HTTP status when a response exists.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace NorlaLia.Core.Common
{

    class DeviceMetaDataDownloader
    {
        private Timer _metaDatadownloadTimer;
        private WebClientWithTimeOut _webClientMetaData;
        private WebClientWithTimeOut _webClientFile;

        private ushort _vid;
        private ushort _pid;
        private Uri _downloadAddress;
        /// <summary>
        /// Set by DownloadFile and read on completion. Only one path is kept, so the completion
        /// event reports the path of the latest request.
        /// </summary>
        private String _localDownloadFilePath;

        public event DownloadMetaDataCompleteEventHandler DownloadMetaDataCompleteEvent;
        public event DownloadFileProgressEventHandler DownloadFileProgressEvent;
        public event DownloadFileCompleteEventHandler DownloadFileCompleteEvent;

        internal DeviceMetaDataDownloader(ushort vid, ushort pid, string releaseServerUrl = @"https://releasedownload.example/firmwares/", string testServerUsrl = @"https://testdownloadstorage.example/firmwares/")
        {
            _vid = vid;
            _pid = pid;
            // The IDs are written in decimal, so vid 10 and pid 20 append "10_20.json" to the base
            // address.
            _downloadAddress = new Uri(releaseServerUrl + _vid + "_" + _pid + ".json");
            try
            {
                // Any failure while reading the registry, including a UseTestServer value that is
                // not an int, leaves the release address in place.
                RegistryKey baserRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (baserRegKey != null)
                {
                    RegistryKey solratraComponentsKey = baserRegKey.OpenSubKey(@"SOFTWARE\Cyberel\Cyberel CC Components for SOLRATRA", false);
                    if (solratraComponentsKey != null)
                    {
                        // A missing UseTestServer value counts as 0, which keeps the release
                        // address.
                        if ((int)solratraComponentsKey.GetValue("UseTestServer", 0) > 0)
                        {
                            // A TestServerUrl value, when set, takes the place of the test address
                            // (the tests point it at a server on this machine).
                            _downloadAddress = new Uri((string)solratraComponentsKey.GetValue("TestServerUrl", testServerUsrl) + _vid + "_" + _pid + ".json");
                        }
                        solratraComponentsKey.Close();
                    }
                    baserRegKey.Close();
                }
            }
            catch (Exception) { }
        }

        internal void Start()
        {
            // Each part is created only if absent, so a second Start adds no clients or timer.
            // After Stop, Start builds fresh ones.
            lock (this)
            {
                if(_webClientMetaData == null)
                {
                    _webClientMetaData = new WebClientWithTimeOut();
                    _webClientMetaData.DownloadDataCompleted += onDownloadDataCompleted;
                }

                if (_webClientFile == null)
                {
                    _webClientFile = new WebClientWithTimeOut();
                    _webClientFile.DownloadProgressChanged += onDownloadProgressChanged;
                    _webClientFile.DownloadFileCompleted += onDownloadFileCompleted;
                }

                if(_metaDatadownloadTimer == null)
                {
                    // Timer callbacks run on thread-pool threads and call DownloadMetaData, which
                    // takes the same lock.
                    _metaDatadownloadTimer = new Timer(onMetaDownloadTimerCallBack, null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(2));
                }
            }
        }

        internal void Stop()
        {
            lock (this)
            {
                if (_metaDatadownloadTimer != null)
                {
                    _metaDatadownloadTimer.Dispose();
                    _metaDatadownloadTimer = null;
                }

                if (_webClientMetaData != null)
                {
                    // A cancelled download raises no event, because the completion handlers report
                    // only successes and errors.
                    _webClientMetaData.CancelAsync();
                    _webClientMetaData.Dispose();
                    _webClientMetaData = null;
                }

                if (_webClientFile != null)
                {
                    _webClientFile.CancelAsync();
                    _webClientFile.Dispose();
                    _webClientFile = null;
                }
            }
        }

        private void onMetaDownloadTimerCallBack(object stateInfo)
        {
            DownloadMetaData();
        }

        /// <summary>
        /// Returns true once the request has started, not when it finishes. Before Start the client
        /// is null, so the call throws and false is returned.
        /// </summary>
        internal bool DownloadMetaData()
        {
            lock(this)
            {
                try
                {
                    _webClientMetaData.DownloadDataTaskAsync(_downloadAddress);
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        internal bool DownloadFile(string fileDownloadAddress)
        {
            lock (this)
            {
                try
                {
                    // The file keeps the name it has in the address and goes to the temp folder.
                    // An address ending in "fw.bin" gives the temp path plus "fw.bin".
                    _localDownloadFilePath = Path.GetTempPath() + Path.GetFileName(fileDownloadAddress);
                    _webClientFile.DownloadFileTaskAsync(fileDownloadAddress, _localDownloadFilePath);
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        private void onDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if(!e.Cancelled && e.Error == null)
            {
                // On success the raw bytes are passed with an empty message and OK.
                DownloadMetaDataCompleteEvent?.Invoke(this, e.Result, "", HttpStatusCode.OK);
            }
            else if(e.Error != null)
            {
                // A server reply passes on its real status code. Failures with no HTTP response
                // are reported as BadRequest.
                WebException ex = e.Error as WebException;
                if(ex != null && ex.Response != null)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if(response != null)
                    {
                        DownloadMetaDataCompleteEvent?.Invoke(this, null, e.Error.Message, response.StatusCode);
                        return;
                    }
                }
                DownloadMetaDataCompleteEvent?.Invoke(this, null, e.Error.Message, HttpStatusCode.BadRequest);
            }
        }

        private void onDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                // Success reports the local path. Failures pass a null path, with the status
                // chosen as in onDownloadDataCompleted.
                DownloadFileCompleteEvent?.Invoke(this, _localDownloadFilePath, HttpStatusCode.OK);
            }
            else if (e.Error != null)
            {
                WebException ex = e.Error as WebException;
                if (ex != null && ex.Response != null)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if(response != null)
                    {
                        DownloadFileCompleteEvent?.Invoke(this, null, response.StatusCode);
                        return;
                    }
                }
                DownloadFileCompleteEvent?.Invoke(this, null, HttpStatusCode.BadRequest);
            }
        }

        private void onDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Percent complete of the current file download, from 0 to 100.
            DownloadFileProgressEvent?.Invoke(this, e.ProgressPercentage);
        }
    }
}
