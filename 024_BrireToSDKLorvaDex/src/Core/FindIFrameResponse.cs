using System.Dynamic;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FindIFrameResponse
    {
        public FindIFrameResponse()
        {
            

        }
        public string found { get; set; }
        public string html { get; set; }
        public string baseUrl { get; set; }

        /// <summary>
        /// Reads found, html and baseUrl by name from the script result; a missing member makes the
        /// dynamic access throw. The script's "iframe-src" result carries src, not html or baseUrl.
        /// </summary>
        public FindIFrameResponse(ExpandoObject expandoObject) : this()
        {
            found = ((dynamic)expandoObject).found;
            html = ((dynamic)expandoObject).html;
            baseUrl = ((dynamic)expandoObject).baseUrl;
        }
    }
}
