using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using System;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Specialized interface to translator for simple level meters.
    /// </summary>
    public interface ISlmTranslator : ILDTranslator
    {
        /// <summary>
        /// Translate file.
        /// </summary>
        /// <param name="fileName">Path of file.</param>
        /// <param name="propsOnly">Flag for output option.</param>
        /// <param name="overallOnly">Flag for output option.</param>
        /// <param name="getOptionsFromUser">Flag about getting options.</param>
        /// <returns>Service reply information.</returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly, bool getOptionsFromUser);
        /// <summary>
        /// Translate a full file.
        /// </summary>
        /// <param name="fileName">Path of file.</param>
        /// <returns>Service reply information.</returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName);
        /// <summary>
        /// Read meta data given specifications.
        /// </summary>
        /// <param name="record">Record.</param>
        /// <param name="filename">Path of file.</param>
        /// <param name="deleteMetaFile">Flag to delete meta file after read.</param>
        /// <returns>General info header.</returns>
        GeneralInfo ReadMetaData(ILDRecord record, string filename, bool deleteMetaFile);
    }
}
