using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	/// <summary>
	/// Holds the cookie jar a program installs (null where no browser is hosted); connections keep
	/// their session cookie in it.
	/// </summary>
	public class BribeLio
	{
		public static ICookieJar? CookieJar { get; set; }
	}
}
