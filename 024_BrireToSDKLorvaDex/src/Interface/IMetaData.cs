using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IRough
    {
        void Test();
    }

    /// <summary>
    /// A marker placed during a recording, with its time in both seconds and milliseconds and a
    /// worksheet cell position.
    /// </summary>
    public interface IMarkerInfo
    {
        uint UnixTimeStamp { get; set; }
        ulong UnixTimeStampMs { get; set; }
        string Worksheet { get; set; }
        string Content { get; set; }
        int Row { get; set; }
        int Column { get; set; }
    }

    /// <summary>
    /// A range of an edit band with its current and previous bounds and offset, so that an edit can
    /// be compared with the state before it.
    /// </summary>
    public interface IEditBandInfo
    {
        int Id { get; set; }
        int Begin { get; set; }
        int End { get; set; }
        int PrevBegin { get; set; }
        int PrevEnd { get; set; }
        float Offset { get; set; }
        float PrevOffset { get; set; }
        bool LastBand { get; set; }
    }

    public interface IGeneralInfo
    {
        string User { get; set; }
        string Location { get; set; }
        string JobDescription { get; set; }
        string Note { get; set; }
    }

    public interface IChartInfo
    {
        JObject ChartData { get; set; }
    }

    //
    // Make sure the block info types are interfaces
    //
    #region Block Info Interfaces

    public interface IMetaBlock
    {
        BlockTag BlockTag { get; set; }

    }

    /// <summary>
    /// Directory of the blocks written with a recording; the two positions are offsets into the
    /// file.
    /// </summary>
    public interface IManifestMetaBlock : IMetaBlock
    {
        string AppVersion { get; }
        IList<MetaBlockInfo> BlockList { get; set; }
        string Version { get; set; }

        /// <summary>
        /// Position where the meter data ends and the meta blocks begin.
        /// </summary>
        long EndOfMeterDataPos { get; set; }
        long NextMetaBlockPos { get; set; }
    }


    /// <summary>
    /// Where one block sits in the file: its offset and its length.
    /// </summary>
    public interface IMetaBlockInfo : IMetaBlock
    {
        long Length { get; set; }
        long Offset { get; set; }
        string ExtraInfo { get; set; }
    }



    public interface ICommentMetaBlock : IMetaBlock
    {
    }

    public interface IChartMetaBlock : IMetaBlock
    {
        IList<ChartInfo> Charts { get; set; }
    }

    public interface IEditBandMetaBlock : IMetaBlock
    {
        bool EndAdjusted { get; set; }
    }

    public interface IGeneralMetaBlock : IMetaBlock
    {
        GeneralInfo GeneralInfo { get; set; }
    }


    #endregion
}
