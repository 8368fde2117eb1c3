/*
 * Supplies the Android HTTP handler that lets HTTPS connections get past a certificate the
 * platform rejects, when the validator's callback approves it. HttpClientFactoryAndroid keeps a
 * shared CertificateValidator and a prompt switch in static fields. Each handler it creates
 * installs CustomTrustManager in a fresh TLS context and uses CustomHostnameVerifier for host
 * checks. A server chain passes first if its leaf fingerprint was already accepted, then if the
 * platform's default trust manager accepts it. Only after a default rejection, and with prompts
 * enabled, is the validator asked. The hostname verifier also lets an accepted certificate through
 * when the standard name check fails.
 */
using System;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Java.Net;
using Javax.Net.Ssl;
using BrireTo.SDK.LorvaDex.Interface;
using Xamarin.Android.Net;
using static Android.Net.ConnectivityManager;

namespace DrariTec.Droid
{
    public class HttpClientFactoryAndroid
        : IHttpClientFactory
    {
        /// <summary>
        /// Static, so SetCertificateValidator sets it once for every handler created afterwards;
        /// while it is null, only default trust applies.
        /// </summary>
        private static CertificateValidator _certificateValidator;
        /// <summary>
        /// Handlers read this through a delegate, so changing it also affects handlers that already
        /// exist.
        /// </summary>
        private static bool _enableUserPrompts = false;
        
        public static void SetCertificateValidator(CertificateValidator validator)
        {
            _certificateValidator = validator;
        }

        public static void EnableUserPrompts(bool enable)
        {
            _enableUserPrompts = enable;
        }

        /// <summary>
        /// Does nothing while no validator has been set.
        /// </summary>
        public static void ClearAcceptedCertificates()
        {
            _certificateValidator?.ClearAcceptedCertificates();
        }

        public HttpMessageHandler GetHttpClientHandler()
        {
            // The validator is captured when the handler is created, so a later
            // SetCertificateValidator call does not reach this handler; the prompt flag is read
            // live through the lambda.
            return new CustomSSLClientHandler(_certificateValidator, () => _enableUserPrompts);
        }        

#pragma warning disable CS0536 // Disable Explicit Interface Is Not A Class Warning 

    }


#pragma warning restore CS0536 // Disable Explicit Interface Is Not A Class Warning 

    /// <summary>
    /// Hooks into AndroidMessageHandler's TLS socket-factory and hostname-verifier overrides.
    /// </summary>
    internal class CustomSSLClientHandler : Xamarin.Android.Net.AndroidMessageHandler
    {
        private readonly CertificateValidator _validator;
        private readonly Func<bool> _shouldPromptUser;

        public CustomSSLClientHandler(CertificateValidator validator, Func<bool> shouldPromptUser)
        {
            _validator = validator;
            _shouldPromptUser = shouldPromptUser;
        }

        protected override SSLSocketFactory ConfigureCustomSSLSocketFactory(HttpsURLConnection connection)
        {
            try
            {
                var sslContext = SSLContext.GetInstance("TLS");
                // Null key managers mean no client certificate is offered; each connection gets
                // its own CustomTrustManager.
                sslContext.Init(null, 
                [
                    new CustomTrustManager(_validator, _shouldPromptUser)
                ], new Java.Security.SecureRandom());
                
                return sslContext.SocketFactory;
            }
            catch
            {
                // If the custom context cannot be built, the platform default factory is used,
                // with standard trust only and no way to accept a certificate.
                return (SSLSocketFactory)SSLSocketFactory.Default;
            }
        }

        protected override IHostnameVerifier GetSSLHostnameVerifier(HttpsURLConnection connection)
        {
            return new CustomHostnameVerifier(_validator);
        }
    }

    /// <summary>
    /// Decides whether a server chain is trusted, combining the accepted set, default platform
    /// trust and the validator's answer.
    /// </summary>
    internal class CustomTrustManager : Java.Lang.Object, Javax.Net.Ssl.IX509TrustManager
    {
        private readonly CertificateValidator _validator;
        private readonly Func<bool> _shouldPromptUser;

        public CustomTrustManager(CertificateValidator validator, Func<bool> shouldPromptUser)
        {
            _validator = validator;
            _shouldPromptUser = shouldPromptUser;
        }

        public void CheckClientTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
            // Client-side validation if needed
        }

        /// <summary>
        /// The accepted-set check comes first, so a remembered certificate skips both the default
        /// check and a second prompt.
        /// </summary>
        public void CheckServerTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
            if (chain == null || chain.Length == 0)
                throw new Java.Security.Cert.CertificateException("Empty certificate chain");

            // Only the leaf certificate (chain[0]) is fingerprinted and shown to the validator.
            string certFingerprint = GetCertificateFingerprint(chain[0]);

            // If certificate is already accepted, allow it
            if (_validator != null && _validator.IsCertificateAccepted(certFingerprint))
                return;

            // Try default validation first
            try
            {
                var tmf = TrustManagerFactory.GetInstance(TrustManagerFactory.DefaultAlgorithm);
                // Initialising with a null KeyStore loads the platform's default trust store.
                tmf.Init((Java.Security.KeyStore)null);
                var trustManagers = tmf.GetTrustManagers();

                if (trustManagers != null)
                {
                    // The first X509 trust manager decides: if it accepts, the method returns; if
                    // it throws a CertificateException, control moves to the catch.
                    foreach (var tm in trustManagers)
                    {
                        if (tm is Javax.Net.Ssl.IX509TrustManager x509tm)
                        {
                            x509tm.CheckServerTrusted(chain, authType);
                            return; // Certificate is valid by default rules
                        }
                    }
                }
            }
            catch (Java.Security.Cert.CertificateException)
            {
                // Certificate failed default validation, prompt user if allowed
                if (_validator != null && _shouldPromptUser?.Invoke() == true)
                {
                    // Blocks the TLS handshake until the validator answers; a false answer fails
                    // the handshake, and a true one also stores the fingerprint for later
                    // connections and for the hostname check.
                    var certInfo = GetCertificateInfo(chain[0]);
                    if (!_validator.ValidateCertificate(certFingerprint, certInfo))
                    {
                        throw new Java.Security.Cert.CertificateException("User rejected certificate");
                    }
                    return;
                }
                // If user doesn't allow prompts, re-throw the original exception
                throw;
            }
        }

        /// <summary>
        /// An empty array, so no list of acceptable issuers is offered.
        /// </summary>
        public Java.Security.Cert.X509Certificate[] GetAcceptedIssuers()
        {
            return new Java.Security.Cert.X509Certificate[0];
        }

        /// <summary>
        /// Shared with CustomHostnameVerifier so that both compute the same key for a certificate.
        /// </summary>
        internal static string GetCertificateFingerprint(Java.Security.Cert.X509Certificate cert)
        {
            if (cert == null)
                return "unknown";

            try
            {
                var md = Java.Security.MessageDigest.GetInstance("SHA-256");
                var digest = md.Digest(cert.GetEncoded());
                // Produces the SHA-256 of the DER encoding as 64 uppercase hex digits:
                // BitConverter gives "AB-01-…" and removing the dashes leaves "AB01…".
                return BitConverter.ToString(digest).Replace("-", "");
            }
            catch
            {
                // If hashing fails, the subject name string is used as the key instead.
                return cert.SubjectDN?.ToString() ?? "unknown";
            }
        }

        private string GetCertificateInfo(Java.Security.Cert.X509Certificate cert)
        {
            if (cert == null)
                return "Unknown certificate";

            // Two-line text passed to the validator: the issuer name, then the subject name.
            return $"Issuer: {cert.IssuerDN}\nSubject: {cert.SubjectDN}";
        }
    }

    /// <summary>
    /// Checks that a server's certificate fits the requested host name, and also passes
    /// certificates the validator has already accepted.
    /// </summary>
    internal class CustomHostnameVerifier : Java.Lang.Object, Javax.Net.Ssl.IHostnameVerifier
    {
        private readonly CertificateValidator _validator;

        public CustomHostnameVerifier(CertificateValidator validator)
        {
            _validator = validator;
        }

        public bool Verify(string hostname, ISSLSession session)
        {
            // The platform's standard host-name check runs first; the accepted-certificate path is
            // only a fallback.
            if (HttpsURLConnection.DefaultHostnameVerifier.Verify(hostname, session))
                return true;
            // A meter's self-signed certificate names the meter, not its address: one the user accepted passes.
            var certs = session?.GetPeerCertificates();
            // Passes only when a validator exists, the session has at least one peer certificate,
            // the leaf is X509, and its fingerprint is in the accepted set.
            return _validator != null && certs?.Length > 0 && certs[0] is Java.Security.Cert.X509Certificate cert
                && _validator.IsCertificateAccepted(CustomTrustManager.GetCertificateFingerprint(cert));
        }
    }
}
