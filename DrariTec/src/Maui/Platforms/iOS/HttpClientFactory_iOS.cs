/*
 * Supplies the message handler for HTTP clients. Each call returns a new instance of the nested
 * handler, which derives from NSUrlSessionHandler and declares only an empty constructor.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace DrariTec.Maui.Platforms.iOS
{
    public class HttpClientFactory_iOS : IHttpClientFactory
    {
        public HttpMessageHandler GetHttpClientHandler()
        {
            return new IgnoreSSLClientHandler();
        }

        internal class IgnoreSSLClientHandler : NSUrlSessionHandler
        {
            public IgnoreSSLClientHandler()
            {
            }
        }

    }
}
