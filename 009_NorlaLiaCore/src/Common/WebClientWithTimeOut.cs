using System;
using System.Threading;
using System.Net;



namespace NorlaLia.Core.Common
{
    class WebClientWithTimeOut : WebClient
    {
        /// <summary>
        /// Sets a fixed request timeout on each request this client creates.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // 30 000 ms; Timeout is in milliseconds.
            w.Timeout = 30 * 1000; // 30 seconds
            return w;
        }
    }
    

}
