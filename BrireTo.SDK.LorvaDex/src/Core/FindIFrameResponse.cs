using System.Collections.Generic;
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
        /// Reads found, html and baseUrl by name from the script result; html and baseUrl are left
        /// null when absent. The script's "iframe-src" result carries src, not html or baseUrl.
        /// </summary>
        public FindIFrameResponse(ExpandoObject expandoObject) : this()
        {
            found = ((dynamic)expandoObject).found;
            var members = (IDictionary<string, object>)expandoObject;
            html = members.ContainsKey("html") ? ((dynamic)expandoObject).html : null;
            baseUrl = members.ContainsKey("baseUrl") ? ((dynamic)expandoObject).baseUrl : null;
        }
    }
}
