/*
 * JSON model of an index of versioned files. Per-category dictionaries map a key to an entry
 * holding a file name, an optional server path and a revision, and root folders sit beside them.
 * GetSet picks a dictionary by enum type: ManualType yields Docs, FirmwareType yields Firmware,
 * and any other enum yields null.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Services
{
    /// <summary>
    /// The short JSON names fn, sp and rev keep entries compact. ServerPath is left out of the
    /// output when it is null.
    /// </summary>
    public class VersionedFileEntry
    {

        /// <summary>
        /// file name (relative to local repository path)
        /// </summary>
        [JsonProperty("fn")]
        public string FileName { get; set; }


        /// <summary>
        /// file name on server (relative to server doc / firmware path)
        /// </summary>
        [JsonProperty("sp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerPath { get; set; }



        /// <summary>
        /// revision name / number
        /// </summary>
        [JsonProperty("rev")]
        public string Revision { get; set; }



    }


    public class VersionedFileIndex
    {

        public int Epoch { get; set; }
        public string InstRoot { get; set; }
        public string FwRoot { get; set; }
        public string DocRoot { get; set; }


        /// <summary>
        /// Both dictionaries start empty and stay empty when their key is absent from the JSON.
        /// </summary>
        public Dictionary<string, VersionedFileEntry> Docs { get; set; } = new Dictionary<string, VersionedFileEntry>();

        public Dictionary<string, VersionedFileEntry> Firmware { get; set; } = new Dictionary<string, VersionedFileEntry>();


        public Dictionary<string, VersionedFileEntry> GetSet<T>() where T : Enum

        {
            var set = typeof(T);
            if (set == typeof(ManualType))
                return Docs;
            if (set == typeof(FirmwareType))
                return Firmware;
            return null;
        }




    }

}
