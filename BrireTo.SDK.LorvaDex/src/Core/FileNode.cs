/*
 * Describes one measurement file for listing and download tracking, and is serialized with
 * Newtonsoft.Json apart from the [JsonIgnore] members. FromFileSummaryJObject builds a node from a
 * file summary JSON object. It derives a display name from the file name, a storage value from a
 * "-usb" marker, and a token of model, serial number, name and start time that id returns. The
 * Merge overloads then fold in a local file's length or a newer node's data, and downloadPercent
 * reports progress as downloaded against size.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FileNode
    {
        public string name { get; set; }
        [JsonIgnore]
        public string filename { get; set; }
        public string localFileName { get; set; }
        public ulong size { get; set; }
        public string type { get; set; }
        public ulong downloaded { get; set; }
        /// <summary>
        /// Nodes not on the meter report 100. On-meter nodes report 0 until something is
        /// downloaded, then downloaded × 100 / size clamped to 1–100, so 5 of 1000 bytes shows 1
        /// rather than 0.
        /// </summary>
        public int downloadPercent
        {
            get
            {
                if (onMeter)
                {
                    if (downloaded != 0)
                        return Math.Max(1, Math.Min((int)(downloaded * 100 / size), 100));
                    return 0;
                }
                return 100;
            }
        }
        public string token { get; set; }
        public string id
        {
            get
            {
                return token;
            }
        }
        public string parent { get; set; }
        public bool isFile { get; set; }
        public bool onMeter { get; set; }
        public bool downloading { get; set; }
        public bool canceled { get; set; }
        public uint startDate { get; set; }
        /// <summary>
        /// Formats startDate as UTC seconds since the Unix epoch in invariant "yyyy-MM-dd HH:mm";
        /// dateCreated returns the same text.
        /// </summary>
        public string dateModified
        {
            get
            {
                return "" + new DateTime(1970, 1, 1, 0, 0, 0, 0, new GregorianCalendar(), DateTimeKind.Utc).AddSeconds(startDate).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
        }
        public string dateCreated
        {
            get
            {
                return "" + new DateTime(1970, 1, 1, 0, 0, 0, 0, new GregorianCalendar(), DateTimeKind.Utc).AddSeconds(startDate).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
        }
        public string filterPath { get; set; } = ".";
        public bool hasChild { get; set; }
        public int index { get; set; }
        public float metric { get; set; }
        public string metricType { get; set; }
        public float metric2 { get; set; }
        public string metric2Type { get; set; }
        public string project { get; set; }
        public int runTime { get; set; }
        public int storage { get; set; }
        public string model { get; set; }
        public string serialNumber { get; set; }
        public uint localDateModified { get; set; }
        [JsonIgnore]
        public bool ExtraDownloadOptions { get; set; }
        [JsonIgnore]
        public bool AddMeta { get; set; }
        [JsonIgnore]
        public int Tries { get; set; }
        [JsonIgnore]
        public bool ForceOpen { get; set; }

        /// <summary>
        /// Example: "M1-S2-My Project-10.ld7" splits into "M1", "S2", "My" and "Project-10". The
        /// text after the first two parts and their dashes is "My Project-10", and removing the
        /// trailing "-10" gives the name "My Project".
        /// </summary>
        public static FileNode FromFileSummaryJObject(string parent, JObject data)
        {
            FileNode node = new FileNode();
            node.filename = Path.GetFileName((string)data["FilePath"]);
            node.localFileName = (string)data["FilePath"];
            node.type = (string)data["FileType"];
            if (string.IsNullOrEmpty(node.type))
            {
                node.type = "";
            }
            // Dots are removed, so ".ld7" and "ld7" compare alike below.
            node.type = node.type.Replace(".", "");
            // SLM101-xxxxxxxx-00016-20141201_173314-10.ldr <== sonora file name format: model-serial-index-timestamp-distance.ext
            // 0123456789012345678901234567890123456789012345678
            // SLM103-01234567-00001-20220512_092905-10.ldr <== which has 'model-serial-32nr-timestamp-distance.ext'
            // ld7 project names can have spaces in them so just being lazy and not doing the full regex for a 'model-serial-index-timestamp-distance.ext' filename
            string distanceRegex = "\\-[0-9]+\\.ld7";
            // Splitting stops at four parts, so the last part keeps any further dashes or spaces.
            string[] pathDetails = Path.GetFileNameWithoutExtension(node.filename).Split(new char[] { '-', ' ' }, 4);
            if ("ld7" == node.type.ToLower())
            {
                // check to make sure the filename contains the distance to the noise source, and if so, strip it off before displaying.
                if (pathDetails.Length >= 3 && Regex.IsMatch(node.filename, distanceRegex, RegexOptions.IgnoreCase))
                {
                    string projectPart = Path.GetFileNameWithoutExtension(node.filename).Substring(pathDetails[0].Length + pathDetails[1].Length + 2);
                    // With exactly three parts, the last part is used as it is.
                    string name = (pathDetails.Length == 3) ? pathDetails.Last() : Regex.Replace(projectPart, "\\-[0-9]+$", "");  // Could be be "model-serial-project.ld7" (probably never happens)
                    node.name = name;
                }
                else
                {
                    node.name = Path.GetFileNameWithoutExtension(node.filename);
                }
            }
            else
            {
                // For other types the name is the last of up to four parts; for example,
                // "M1-S2-7-run-10.ldr" gives "run-10".
                string name = pathDetails.Last();
                // This suffix check is case-sensitive and tests the full file name.
                if (node.filename.EndsWith(".raw"))
                {
                    name += "-raw";
                }
                // A "-usb" marker sets storage to 3 and is dropped from the name. The token gets
                // it back at the end, so USB and internal copies get different ids.
                if (name.Contains("-usb"))
                {
                    node.storage = 3;
                    name = name.Replace("-usb", "");
                }
                node.name = name;
            }
            
            // A missing or null FileSize gives 0.
            node.size = (ulong?)data["FileSize"] ?? 0;
            node.parent = parent;
            node.project = (string)data["Project"];
            node.runTime = (int)(data["RunTime"]);
            node.isFile = true;
            node.onMeter = false;
            node.downloading = false;
            node.model = ((string)data["Model"])?.Trim();
            node.serialNumber = (string)data["SerialNumber"];
            uint startTime = 0;
            try
            {
                // A StartTime that cannot be read as uint is read as int and cast, so a negative
                // value wraps to a large uint.
                startTime = data.Value<uint?>("StartTime") ?? 0;
            }
            catch
            {
                startTime = (uint)(data.Value<int?>("StartTime") ?? 0);
            }
            node.startDate = startTime;
            node.localDateModified = data.Value<uint?>("LastModifiedTime") ?? 0;
            // Files with no run time get -99.9 as their metric instead of Metric1Level.
            node.metric = node.runTime > 0 ? ((float?)data["Metric1Level"] ?? 0f) : -99.9f;
            node.metricType = (string)data["Metric1Type"];
            node.token = $"{node.model}-{node.serialNumber}-{node.name}-{node.startDate}";
            if (3 == node.storage) node.token += "-usb";

            return node;
        }

        /// <summary>
        /// Records a local file: its length becomes the downloaded byte count, and localFileName
        /// keeps only the file name, not the path.
        /// </summary>
        public void Merge(FileInfo data)
        {
            downloaded = (ulong)data.Length;
            localFileName = data.Name;
        }
        
        public void Merge(FileNode newNode)
        {
            ulong newSize = newNode.size;
            // Download fields change only when the newer size exceeds what is recorded as
            // downloaded, so downloaded never shrinks; the metric fields are copied either way.
            if (newSize > downloaded) // add condition to update
            {
                downloaded = Math.Max(newSize, downloaded);
                localFileName = newNode.localFileName;
                project = newNode.project;
                runTime = newNode.runTime;
            }

            metric = newNode.metric;
            metricType = newNode.metricType;
            metric2 = newNode.metric2;
            metric2Type = newNode.metric2Type;
        }
    }
}
