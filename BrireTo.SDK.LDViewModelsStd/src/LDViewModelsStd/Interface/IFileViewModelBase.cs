namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    /// <summary>
    /// View model of an open data file; ToolTipText holds the file's path.
    /// </summary>
    public interface IFileViewModelBase
    {
        string ToolTipText { get; }
    }
}
