/*
 * Four settable text fields: user, location, job description and note.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IGeneralInfo
{
    string User { get; set; }
    string Location { get; set; }
    string JobDescription { get; set; }
    string Note { get; set; }
}
