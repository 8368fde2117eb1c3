using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// The browser's cookie store, as the program that hosts a browser installs it in BribeLio.CookieJar.
	/// </summary>
	public interface ICookieJar
	{
		Task SetCookie(string hostAndPort, string name, string value, int maxAge = 0, string domain = "", bool httpOnly = false, bool secure = false);
		Task<Dictionary<string, string>> GetCookies();
		void DeleteSessionCookie(string hostAndPort);
		Task SetSessionCookie(string hostAndPort, LDCookie? cookie);
	}
}
