/*
 * Supplies overridable defaults for listing data files: a paged list query, no manifest, and a
 * list refresh always required.
 */
namespace BrireTo.SDK.ObviRa.Base;

public class FileManagerHelperBase
{
    public virtual string GetFileListCommand(int start, int count) => "/sdk?func=getDataFileList&sindex=" + start + "&count=" + count;

    public virtual bool HasManifest => false;

    public virtual bool IsFileListUpdateRequired => true;
}
