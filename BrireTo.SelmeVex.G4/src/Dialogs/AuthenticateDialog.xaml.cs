/*
 * Shows a modal embedded-browser window on a sign-in page and returns the token the page exposes.
 * Authenticate sets a locale cookie, registers a proxy as the script object authenticator, loads
 * the url and blocks in ShowDialog. When a page whose address contains authorize_submit finishes
 * loading, injected script copies the first auth-box element's data-token value into
 * authenticator.token. The proxy forwards that value to Token, whose setter closes the dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.MimeMex;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AuthenticateDialog.xaml
    /// </summary>
    public partial class AuthenticateDialog : Window
    {
        private string _token = null;
        /// <summary>
        /// A non-null value ends the modal loop: the setter moves to the dialog's dispatcher, sets
        /// DialogResult true and closes, so ShowDialog in Authenticate returns. Null is stored
        /// without closing.
        /// </summary>
        public string Token { get { return _token; } set { _token = value; if (_token != null) this.Dispatcher.Invoke(() => { this.DialogResult = true; this.Close(); }); } }

        private AuthenticationProxy _proxy;

        public AuthenticateDialog()
        {
            InitializeComponent();
        }

        public static async Task<string> Authenticate(string url)
        {
            string token = null;

            // The dialog is created on the main window's thread; callers on other threads get this
            // method queued there instead.
            if(MainWindow.StaticMainWindow.Dispatcher.CheckAccess())
            {
                var dialog = new AuthenticateDialog();
                dialog._proxy = new AuthenticationProxy(dialog);
                dialog.Owner = Application.Current.MainWindow;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // The app's language code, mapped by LangCodeToLang, goes to the site as its
                // locale cookie; the lifetime argument is in seconds.
                BribeLio.CookieJar.SetCookie("https://www.dropbox.com", "locale", LangCodeToLang(Lang.Language), (int)TimeSpan.FromDays(356).TotalSeconds, "dropbox.com", false, true);

                dialog.AuthenticationBrowser.RegisterJsObject("authenticator", dialog._proxy);

                dialog.AuthenticationBrowser.Address = url;

                dialog.ShowDialog();

                // Null if the window closed without a token arriving.
                token = dialog.Token;
            }
            else
            {
                await MainWindow.StaticMainWindow.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    token = await AuthenticateDialog.Authenticate(url);
                }));
            }
            return token;
        }

        /// <summary>
        /// Exact-match lookup with en_US as fallback: "de-DE" or "de" give de, "zh" gives zh_CN but
        /// "zh-TW" gives zh_TW, and any unlisted code such as "de-AT", or null, stays en_US.
        /// </summary>
        private static string LangCodeToLang(string code)
        {
            string language = "en_US";
            switch(code)
            {
                case "fr-FR":
                case "fr-CA":
                case "fr":
                    language = "fr";
                    break;
                case "it-IT":
                case "it":
                    language = "it";
                    break;
                case "de-DE":
                case "de":
                    language = "de";
                    break;
                case "es-ES":
                case "es":
                    language = "es_ES";
                    break;
                case "ru-RU":
                case "ru":
                    language = "ru";
                    break;
                case "th-TH":
                case "th":
                    language = "th_TH";
                    break;
                case "ja-JP":
                case "ja":
                    language = "ja";
                    break;
                case "ko-KR":
                case "ko":
                    language = "ko";
                    break;
                case "pt-BR":
                case "pt":
                    language = "pt_BR";
                    break;
                case "zh-CN":
                case "zh":
                    language = "zh_CN";
                    break;
                case "zh-TW":
                    language = "zh_TW";
                    break;
                case "sv-SE":
                case "sv":
                    language = "sv_SE";
                    break;
                case "id-ID":
                case "id":
                    language = "id";
                    break;
                case "pl-PL":
                case "pl":
                    language = "pl";
                    break;
            }

            return language;
        }

        private void AuthenticationBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            AuthenticationBrowser.Dispatcher.Invoke(() =>
            {
                // Runs on the UI dispatcher because the browser can raise this event on another
                // thread; only a finished load of an authorize_submit address triggers the token
                // read.
                if(!e.IsLoading && AuthenticationBrowser.Address.Contains("authorize_submit"))
                {
                    AuthenticationBrowser.ExecuteScriptAsync("authenticator.token = document.getElementsByClassName('auth-box')[0].dataset.token;");

                }
            });
        }


        private void Window_Closed(object sender, EventArgs e)
        {
            _proxy = null;
        }

        private class AuthenticationProxy
        {
            AuthenticateDialog _proxied;
            public AuthenticationProxy(AuthenticateDialog proxied) { _proxied = proxied; }

            public string Token { get { return _proxied.Token; } set { _proxied.Token = value; } }
        }
    }
}
