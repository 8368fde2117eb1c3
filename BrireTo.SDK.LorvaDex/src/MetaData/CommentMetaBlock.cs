/*
 * Metadata block under the Comments tag that holds marker entries and free-text notes keyed by
 * uint.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class CommentMetaBlock : ICommentMetaBlock
    {

        #region Properties

        public BlockTag BlockTag { get; set; }
        public List<MarkerInfo> Markers { get; set; }

        public IDictionary<uint, string> SessionLogNotes { get; set; }

        #endregion Properties


        #region Constructors
        public CommentMetaBlock() 
        {
            BlockTag = BlockTag.Comments;
            Markers  = new List<MarkerInfo>();
            // Both collections start empty rather than null. Adding a note through Add throws when
            // the key already exists, while the indexer overwrites the old note.
            SessionLogNotes = new Dictionary<uint, string>();
        }
        #endregion
    }
}
