using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.SyleTo.Interface
{
    /// <summary>
    /// Responsible for instantiating translator objects and directs translation steps.
    /// </summary>
    public interface ITranslateManager
    {
        /// <summary>
        /// Translates legacy report binary files using the facilities of the legacy translation code.
        /// </summary>
        /// <param name="type">Either translation type. StR files are specifically ".ldbin" files, and 
        /// RF files are .slm or .hvm.</param>
        /// <param name="fileName">Name of file being translated.</param>
        /// <param name="propsOnly">True if only the selected properties are to be incorporated, otherwise false 
        /// means a full load of all registers is created. If it's a .slm or .hvm with multiple records, then
        /// depending on the file type, not all records are going to have the selected properties.</param>
        /// <param name="autoMerge">If more than one record, if not exactly alike, should they be merged?
        /// True means yes, they will be; false means DuplicateRegisterException is thrown</param>
        /// <param name="overallOnly">If true, the translated record(s) will have registers for overall only;
        /// true also means that the register history state property will be set to empty state.</param>
        /// <returns>The ILDRecord(s) in the translated the legacy file. In cases of exceptions,
        /// the ILDRecord(s)</returns>
        Tuple<ServiceReply, IList<ILDRecord>>
            TranslateBinaryData(TranslateType type, string fileName, bool propsOnly, bool autoMerge, bool overallOnly, bool getOptionsFromUser=false);
    }
}
