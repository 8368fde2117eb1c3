/*
 * Holds static resources shared across the process: a byte array and a dictionary of hex colour
 * strings keyed by brush name.
 */
using System.Collections;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class ResourceMgr
    {
        public static byte[] Package { get; set; }
        public static IDictionary Resources { get; set; }
        public static void MobileInitResource()
        {
            // Each call replaces the dictionary, so any entries added before the call are
            // discarded.
            Resources = new Dictionary<string, string>();
            Resources.Add("TabColorMeter", "#666666");
            Resources.Add("RedColorBrush", "#F43F5b");
            Resources.Add("YellowColorBrush", "#F2D64D");
            Resources.Add("StandardLightBlueBrush", "#26B3f7");
        }
    }
}
