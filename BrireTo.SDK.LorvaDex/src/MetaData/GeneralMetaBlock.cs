/*
 * Metadata block under the GeneralInfo tag that carries four free-text fields: user, location, job
 * description and note.
 */
using System;

using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class GeneralInfo : IGeneralInfo
    {
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }

        public GeneralInfo()
        {
            // All four fields start as empty strings, so readers need no null check unless a
            // caller later assigns null.
            User = String.Empty;
            Location = String.Empty;
            JobDescription = String.Empty;
            Note = String.Empty;
        }

    }


    public class GeneralMetaBlock : IGeneralMetaBlock
    {
        #region Properties

        public BlockTag BlockTag { get; set; }
        public GeneralInfo GeneralInfo { get; set; }

        #endregion Properties

        #region Constructors
        public GeneralMetaBlock()
        {
            BlockTag    = BlockTag.GeneralInfo;
            // Each block gets its own GeneralInfo, so two blocks share one only if it is assigned
            // to both.
            GeneralInfo = new GeneralInfo();
        }
        #endregion
    }
}
