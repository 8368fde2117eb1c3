/*
 * Holds JavaScript, kept as a C# string, that looks for the element with id PrintingContainer. The
 * script checks the main document first and then each iframe in page order, and the first match
 * wins. For a match, it copies the whole document so the head and its style links stay, and
 * replaces the copy's body with just that element.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Has no state of its own; the script is a static field on the nested class, so callers need
    /// no instance.
    /// </summary>
    public class JScriptConstants
    {
        public JScriptConstants()
        {

        }

        /// <summary>
        /// The script is a function called at once with 'PrintingContainer', so a different target
        /// id means editing the argument at the end of the string; quotes inside the verbatim
        /// string are doubled.
        /// </summary>
        public class FindIFrameScript {
            public FindIFrameScript()
            {

            }
            /// <summary>
            /// Returns found 'main' or 'iframe' with html and baseUrl, 'iframe-src' with only src
            /// for an inaccessible iframe, or null when nothing is found or an error occurs.
            /// </summary>
            public static readonly string FindPrintIFrame = @"(function(id){
	try {
		// check main doc
		var printingContainer = document.getElementById(id);

		if(printingContainer) {
			// It is necessary to clone this so that I can modify the body to only contain the print container,
			// but I still need to include the rest of the html so that I have things like head which have style links.
			var htmlClone = document.documentElement.cloneNode(true);
			htmlClone.getElementsByTagName(""body"")[0].innerHTML = printingContainer.outerHTML;

			return {found:'main', html: htmlClone.outerHTML, baseUrl: document.location.href};
		}

		var iframes = document.getElementsByTagName('iframe');

		for(var i=0;i<iframes.length;i++) {
			var f = iframes[i];

			try{
				var d = f.contentDocument || (f.contentWindow && f.contentWindow.document);
				var printingContainer = d.getElementById(id);

				if(d && printingContainer) {
					// Read above for explanation
					var htmlClone = d.documentElement.cloneNode(true);
					htmlClone.getElementsByTagName(""body"")[0].innerHTML = printingContainer.outerHTML;
					var html = htmlClone.outerHTML;
					return {found:'iframe', html, baseUrl: (f.src && f.src.length>0? f.src : document.location.href)};
				}
			} catch(e) {
				// cross-origin: if this iframe has an src we can signal that back
				try{ if(f.src && f.src.length>0 && f.src !== 'about:blank') { 
					// cannot access DOM but iframe has src - return src so it can be loaded directly
					return {found:'iframe-src', src: f.src}; 
				} } catch(e2){}
			}
		}

		console.log(""failed to find anything"");

		return null;
	} catch(e) {
		console.log(e, e.message);

		return null;
	}
})('PrintingContainer')";
        }
    }
}
