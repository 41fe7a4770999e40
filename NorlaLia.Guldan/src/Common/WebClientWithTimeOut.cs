using System;
using System.Threading;
using System.Net;



namespace NorlaLia.Core.Common
{
    class WebClientWithTimeOut : WebClient
    {
        private Timer _responseTimer;

        /// <summary>
        /// Sets a fixed request timeout on each request this client creates. Timeout holds only
        /// for synchronous requests, so an asynchronous one is aborted when no response has come
        /// in that time.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 30 * 1000; // 30 seconds
            _responseTimer = new Timer(state => w.Abort(), null, w.Timeout, Timeout.Infinite);
            return w;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            _responseTimer?.Dispose();
            return base.GetWebResponse(request, result);
        }
    }
    

}
