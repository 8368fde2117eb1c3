using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.SyleTo.Interface;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.SyleTo
{
    /// <summary>
    /// Responsible for creating translator objects and invoking the translation and creation of individual
    /// LD record types.
    /// </summary>
    public class TranslateManager : ITranslateManager
    {
        private readonly ITranslatorFactory _factory;
        private bool _limitFor32Bit;
        private IPathProvider _pathProvider;
        /// <inheritdoc />
        public TranslateManager()
        : this(new TranslatorFactory())
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="pathProvider">Used as the destination for writing the LDB files</param>
        /// <param name="limitMeasHist">For the .slm legacy file. Limits the meas history in the target archive to 32
        /// entries</param>
        public TranslateManager(IPathProvider pathProvider, bool limitMeasHist = true) : this(new TranslatorFactory(), pathProvider, limitMeasHist)
        {
        }

        /// <inheritdoc />
        public TranslateManager(ITranslatorFactory factory, bool limitMeasHist = true) : this(factory, null, limitMeasHist)
        {
        }

        /// <inheritdoc />
        public TranslateManager(ITranslatorFactory factory, IPathProvider pathProvider, bool limitMeasHist = true)
        {
            // The factory is not checked for null; a null factory fails on the first translation.
            _factory = factory;
            _pathProvider = pathProvider;
            _limitFor32Bit = limitMeasHist;
        }

        /// <inheritdoc />
        public Tuple<ServiceReply, IList<ILDRecord>> TranslateBinaryData(TranslateType type, string fileName,
            bool propsOnly = false, bool autoMerge = false, bool overallOnly = false, bool getOptionsFromUser=false)
        {
            Tuple<ServiceReply, IList<ILDRecord>> results = null;

            // Types with no case here leave the result null rather than failing.
            switch (type)
            {
                case TranslateType.LDBin:
                    results = TranslateSlmBinaryData(fileName, propsOnly, overallOnly, getOptionsFromUser);
                    break;

                case TranslateType.Slmdl:
                    results = TranslateLegacySlmdl(fileName, propsOnly);
                    break;

                // propsOnly and getOptionsFromUser are not passed to the Hvm200 or Spartan paths.
                case TranslateType.Hvm200:
                    results = TranslateHvm200BinaryData(fileName, autoMerge, overallOnly);

                    break;

                case TranslateType.Hvm100:
                    results = TranslateHvm200BinaryData(fileName, autoMerge, overallOnly, new Hvm100Translator());
                    break;

                case TranslateType.Spartan:
                    results = TranslateSpartanBinaryData(fileName, overallOnly);

                    break;
            }

            return results;
        }

        /// <inheritdoc />
        public Tuple<ServiceReply, IList<ILDRecord>> ExtractProperties(TranslateType type, string fileName)
        {
            Tuple<ServiceReply, IList<ILDRecord>> results = null;

            // Hvm200 has no properties-only path, so it falls through and yields null.
            switch (type)
            {
                case TranslateType.LDBin:
                    results = TranslateSlmBinaryData(fileName, true);
                    break;

                case TranslateType.Slmdl:
                    results = TranslateLegacySlmdl(fileName, true);
                    break;

                case TranslateType.Spartan:
                    results = TranslateSpartanBinaryData(fileName, true);

                    break ;
            }

            return results;
        }

        /// <inheritdoc />
        public Tuple<ServiceReply, IList<ILDRecord>> TranslateSlmBinaryData(string fileName)
        {
            return TranslateSlmBinaryData(fileName, false,false,false);
        }

        /// <summary>
        /// Invokes the translation steps creating the individual records for a full .ldbin or .slm file
        /// </summary>
        /// <param name="fileName">File which will be opened. Must be valid for .ldbin or .slm types</param>
        /// <param name="propsOnly">True if only properties are to be extracted; false for including all but meas cycle
        /// histories</param>
        /// <returns>ServiceResponse on the translation, and the records created</returns>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateSlmBinaryData(string fileName, bool propsOnly,bool overallOnly=false, bool getOptionsFromUser = false)
        {
            IList<ILDRecord> records = new List<ILDRecord>();

            var translator = _factory.GetSlmTranslator(_limitFor32Bit);

            // When propsOnly is true the complete-translation branch is never taken, so it always
            // receives propsOnly as false.
            var result = propsOnly ? 
                translator.TranslateFileExtractProperties(fileName) : 
                translator.TranslateFileComplete(fileName, propsOnly, overallOnly, getOptionsFromUser);

            var reply = result.Item1;

            // Records are kept on success and also on a bad file or an abort, so partial results
            // still reach the caller; any other response returns an empty list.
            switch (reply.Response)
            {
                case ServiceResponse.Undefined:
                case ServiceResponse.Success:
                case ServiceResponse.SuccessWithParseError:
                case ServiceResponse.SuccessWithTruncation:
                    foreach (var record in result.Item2.RecordList)
                    {
                        // Records that are not ISlmRecord are dropped from the result.
                        var slmRec = record.Record as ISlmRecord;
                        if (slmRec != null)
                        {
                            // A path already set by the translator wins; the opened file name is
                            // only a fallback, and the metadata and .ldbin name always follow
                            // whichever path was kept.
                            slmRec.FilePath = string.IsNullOrEmpty(slmRec.FilePath) ? fileName : slmRec.FilePath;
                            slmRec.MetaRec.FileName = slmRec.FilePath;
                            // For example, a kept path of C:\data\run1.ldbin gives "run1.ldbin".
                            slmRec.LdbinFileName = Path.GetFileName(slmRec.FilePath);
                            records.Add(slmRec);
                        }
                    }
                    break;
            }

            return new Tuple<ServiceReply, IList<ILDRecord>>(reply, records);
        }

        /// <summary>
        /// Invokes the complete translation of a .ldbin or .slm file with a limited meas history
        /// </summary>
        /// <param name="fileName">File which will be opened. Must be valid for .ldbin or .slm types</param>
        /// <returns>The service reply and the translated file information</returns>
        public Tuple<ServiceReply, IDataFileInfo> TranslateSlmBinaryDataWcf(string fileName)
        {
            // Always uses the limited meas history, whatever was passed to the constructor.
            return _factory.GetSlmTranslator(true).TranslateFileComplete(fileName);
        }
         
        /// <summary>
        /// Invokes the specific logic to extract SlmRecords from legacy .slm files
        /// </summary>
        /// <param name="fileName">Legacy .slm file</param>
        /// <param name="propsOnly">True if only properties are needed</param>
        /// <returns>Serivce results and SlmRecords</returns>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateLegacySlmdl(string fileName, bool propsOnly=false)
        {
            // Get the SlmRecords from the legacy archive
            Tuple<ServiceReply, IList<ILDRecord>> results = null;

            IList<ILDRecord> records = new List<ILDRecord>();
            bool ldbinFormat = false;

            // The stream stays open only while the header and legacy records are read; the .ldbin
            // path reopens the file, so it must run after this block closes.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var archive = new MfcArchive(stream, ArchiveOp.Load);

                int index1;
                archive.Read(out index1);

                int version;
                archive.Read(out version);

                int numRecs;
                archive.Read(out numRecs);

                // If a v1 or v2 is found, execute on file using .ldbin algorithms
                if ((int)LDBinHeader.Ld == index1 && (int)LDBinHeader.Bin == version && 1 == numRecs)
                {
                    ldbinFormat = true;
                }
                else
                {
                    // A zero or negative count reads no records and returns an empty list.
                    for (var loop = 0; loop < numRecs; ++loop)
                    {
                        var rec = new SlmRecord();
                        rec.Serialize(archive);
                        rec.CreateFilePathForLegacyArchive(fileName);
                        records.Add(rec);
                    }

                    // Legacy reads report Unknown, which the .ldbin path also accepts as a result
                    // to keep records from.
                    results = new Tuple<ServiceReply, IList<ILDRecord>>(new ServiceReply { Response = ServiceResponse.Undefined }, records);
                }
            }

            if (ldbinFormat)
            {
                // Reuses the .ldbin path, so the file's records get the same path stamping as a
                // direct .slm or .ldbin translation.
                results = TranslateSlmBinaryData(fileName, propsOnly);    
            }

            return results;
        }

        private Tuple<ServiceReply, IList<ILDRecord>> TranslateHvm200BinaryData(string fileName,
            bool autoMerge = false, bool overallOnly = false, IHvmTranslator translator = null)
        {
            IList<ILDRecord> records = new List<ILDRecord>();

            // The HVM100 case hands in its own translator; the factory gives the HVM200 one.
            translator ??= _factory.GetHvmTranslator();

            var result = overallOnly ? translator.TranslateOverallComplete(fileName) : translator.TranslateFileComplete(fileName);

            foreach (var record in result.Item2.RecordList)
            {
                var hvmRec = record.Record as HvmRecord;
                if (hvmRec != null)
                {
                    // Only fills in the path when the translator left it empty, unlike the Spartan
                    // path which overwrites it.
                    if (string.IsNullOrEmpty(hvmRec.FilePath))
                    {
                        hvmRec.FilePath = fileName;
                    }
                    records.Add(hvmRec);
                }
            }

            return new Tuple<ServiceReply, IList<ILDRecord>>(result.Item1, records);
        }

        private Tuple<ServiceReply, IList<ILDRecord>> TranslateSpartanBinaryData(string fileName, bool overallOnly = false)
        {
            IList<ILDRecord> records = new List<ILDRecord>();

            var translator = _factory.GetSpartanTranslator();

            // overallOnly limits translation to the header block.
            var block = overallOnly ? SpartanFileBlock.Overall : SpartanFileBlock.All;
            // The path provider may be null when the manager was built without one.
            var result = translator.TranslateFileComplete(fileName, _pathProvider, block, 0, 1);

            foreach (var record in result.Item2.RecordList)
            {
                // The path is set on every record, including ones dropped below, and only when the
                // file still exists on disk.
                if (File.Exists(fileName))
                {
                    record.Record.FilePath = fileName;
                }
                var spartanRec = record.Record as SpartanRecord;
                if (spartanRec != null)
                {
                    // Holds only the file name part, without the directory.
                    spartanRec.LocalDataFileName = Path.GetFileName(fileName);
                    records.Add(spartanRec);
                }
            }

            return new Tuple<ServiceReply, IList<ILDRecord>>(result.Item1, records);
        }
    }
}
