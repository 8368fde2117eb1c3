/*
 * Reuses the manifest-list paging and manifest flag from FileManagerHelperSlm_v4_1, and reports
 * that no file-list update is required.
 */
using BrireTo.SDK.ObviRa.Base;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Timers;
using System.Web;
using System.IO.Compression;

namespace BrireTo.SDK.ObviRa.Models
{
    public class FileManagerHelperSlm_v4_6_2 : FileManagerHelperSlm_v4_1
    {
        public override bool IsFileListUpdateRequired => false;
    }
}
