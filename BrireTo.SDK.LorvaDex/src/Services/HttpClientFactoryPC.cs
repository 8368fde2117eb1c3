/*
 * Builds HTTP message handlers that have cookies disabled, take their enabled SSL/TLS versions
 * from persisted "SslProtocols" options, and check server certificates with a custom callback. The
 * options are read each time a handler is built, so a changed option affects only handlers created
 * afterward. The callback accepts a certificate that has no policy errors. Otherwise it accepts
 * the certificate only when the issuer's distinguished name matches a fixed pattern.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Services
{
    public class HttpClientFactoryPC : IHttpClientFactory
    {
        private readonly IPersistenceManager _options;

        private readonly Regex _validCertPattern = new Regex("CN=ld831c-\\d+,\\s*OU=SoundAdvisor831C,\\s*O=SoundAdvisor");
        
        public HttpClientFactoryPC(IPersistenceManager options)
        {
            _options = options;
        }

        public HttpMessageHandler GetHttpClientHandler()
        {
            // The flags start from the platform default set. Ssl2 and Tls13 are added only when
            // their options are true. Ssl3 is removed unless its option is true. Tls11 and Tls12
            // are added unless their options are set to false.
            System.Security.Authentication.SslProtocols protocols = System.Security.Authentication.SslProtocols.Default;
            if (_options.Get<bool>("SslProtocols","Ssl2", false))
                protocols |= System.Security.Authentication.SslProtocols.Ssl2;
            if (!_options.Get<bool>("SslProtocols", "Ssl3", false))
                protocols &= ~System.Security.Authentication.SslProtocols.Ssl3;
            if (_options.Get<bool>("SslProtocols", "Tls11", true))
                protocols |= System.Security.Authentication.SslProtocols.Tls11;
            if (_options.Get<bool>("SslProtocols", "Tls12", true))
                protocols |= System.Security.Authentication.SslProtocols.Tls12;
            if (_options.Get<bool>("SslProtocols", "Tls13", false))
                protocols |= System.Security.Authentication.SslProtocols.Tls13;
            

            var handler = new HttpClientHandler()
            {
                UseCookies = false, 
                SslProtocols = protocols,
                ServerCertificateCustomValidationCallback = CertValidator
            };

            return handler;
        }

        private bool CertValidator(HttpRequestMessage request, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            var valid = false;

            // A certificate with no policy errors returns here. Any error, such as an untrusted
            // root or a name mismatch, falls through to the issuer-name match below.
            if (errors == System.Net.Security.SslPolicyErrors.None)
                return true;

            // We only want to be accepting self-signed certs issued by us
            // New meters will have self-signed certs issued by us
            // with a CN that matches our pattern
            if (_validCertPattern.IsMatch(cert.IssuerName.Name))
                valid = true;

            return valid;
        }
    }
}
