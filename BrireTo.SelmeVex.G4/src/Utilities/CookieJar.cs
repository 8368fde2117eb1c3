/*
 * Adapts a CefSharp cookie manager to the SDK's ICookieJar, so shared code can set, read and
 * delete browser cookies by host. Host strings without a scheme are turned into an http URL before
 * they reach the manager. The session cookie is handled by name: either "sessionid" or the name of
 * the supplied cookie.
 */
using CefSharp;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Installed as the static BribeLio.CookieJar by Initialize. Every call is forwarded to
    /// the supplied CefSharp cookie manager.
    /// </summary>
    public class CookieJar : BribeLio, ICookieJar
    {
        private ICookieManager _manager;

        public static void Initialize(ICookieManager cookieManager)
        {
            BribeLio.CookieJar = new CookieJar(cookieManager);
        }

        public CookieJar(ICookieManager cookieManager)
        {
            this._manager = cookieManager;
        }

        public async Task SetCookie(string hostAndPort, string name, string value,
            int maxAge = 0, string domain = "", bool httpOnly = false, bool secure = false)
        {
            // A null host makes the call do nothing, and the name and value are passed on as
            // given.
            if (hostAndPort != null)
            {
                var cookie = new Cookie
                {
                    Name = name,
                    Value = value,
                    HttpOnly = httpOnly,
                    Secure = secure
                };
                // Zero leaves Expires unset, so the cookie has no expiry date; a maxAge of 3600
                // makes it expire one hour after the current UTC time.
                if (maxAge != 0)
                {
                    cookie.Expires = DateTime.UtcNow.AddSeconds(maxAge);
                }
                if (!string.IsNullOrEmpty(domain))
                {
                    cookie.Domain = domain;
                }
                if (hostAndPort.StartsWith("http"))
                {
                    await _manager.SetCookieAsync(hostAndPort, cookie);
                }
                else
                {
                    await _manager.SetCookieAsync("http://" + hostAndPort + "/", cookie);
                }
            }
        }

        /// <summary>
        /// Flattens every cookie the manager visits into a name-to-value map. Cookies that share a
        /// name across hosts collapse into one entry, with the last one visited winning, and a
        /// browser with no cookies gives an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCookies()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            var cookies = await _manager.VisitAllCookiesAsync();
            foreach (var cookie in cookies)
            {
                dict[cookie.Name] = cookie.Value;
            }

            return dict;
        }

        public void DeleteSessionCookie(string hostAndPort)
        {
            _manager.DeleteCookies("http://" + hostAndPort + "/", "sessionid");
        }

        public async Task SetSessionCookie(string hostAndPort, LDCookie? cookie)
        {
            if (!System.Windows.Threading.Dispatcher.CurrentDispatcher.CheckAccess())
            {
                await System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(SetSessionCookie, hostAndPort, cookie);
                return;
            }

            if (cookie != null)
            {
                var c = new Cookie
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Expires = cookie.Expires,
                    HttpOnly = cookie.HttpOnly,
                };
                // Any cookie of the same name on that URL is deleted before the new one is set, so
                // the old value does not linger beside it.
                if (hostAndPort.StartsWith("http"))
                {
                    _manager.DeleteCookies(hostAndPort, cookie.Name);
                    _manager.SetCookie(hostAndPort, c);
                }
                else
                {
                    _manager.DeleteCookies("http://" + hostAndPort + "/", cookie.Name);
                    _manager.SetCookie("http://" + hostAndPort + "/", c);
                }

            }
            else
            {
                // A null cookie means the session is being removed, so only the cookie named
                // sessionid is deleted.
                _manager.DeleteCookies("http://" + hostAndPort + "/", "sessionid");
            }

        }
    }
}
