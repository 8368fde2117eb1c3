/*
 * Groups a file's general, edit band, chart and markers metadata blocks, the markers typed as
 * comment blocks, with file name, unique id, modified and read-only flags.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IMetaDataRecord
{
	IGeneralMetaBlock GeneralBlock { get; set; }
	IEditBandMetaBlock EditBandBlock { get; set; }
	IChartMetaBlock ChartBlock { get; set; }
	ICommentMetaBlock MarkersBlock { get; set; }
	string FileName { get; set; }
	bool IsModified { get; set; }
	bool IsReadOnlyFile { get; set; }
	string UniqueFileId { get; set; }
}
