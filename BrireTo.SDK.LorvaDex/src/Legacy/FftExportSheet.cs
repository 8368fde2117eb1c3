/*
 * Export sheet selector: Summary 0, Tonality 1, Other 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftExportSheet
{
    Summary = 0,
    Tonality = 1,
    Other = 2,
}
