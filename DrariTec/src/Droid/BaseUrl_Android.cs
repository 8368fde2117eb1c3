/*
 * Returns the base URL for web content loaded from the app's bundled Android assets folder.
 */
using DrariTec.Utilities;

namespace DrariTec.Droid
{
    public class BaseUrl_Android : IBaseURL
    {
        public string Get()
        {
            return "file:///android_asset/";
        }
    }
}
