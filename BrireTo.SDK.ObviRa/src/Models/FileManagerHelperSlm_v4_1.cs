/*
 * Builds the relative request path that pages through the device's manifest list, and reports that
 * a manifest is available.
 */
using BrireTo.SDK.ObviRa.Base;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Timers;
using System.Web;
using System.IO.Compression;

namespace BrireTo.SDK.ObviRa.Models
{
    public class FileManagerHelperSlm_v4_1 : FileManagerHelperBase
    {
        public override string GetFileListCommand(int start, int count)
        {
            // Example: start 0, count 50 gives "/sdk?func=getManifestList&index=0&count=50".
            return "/sdk?func=getManifestList&index=" + start.ToString() + "&count=" + count.ToString();
        }

        public override bool HasManifest => true;
    }
}
