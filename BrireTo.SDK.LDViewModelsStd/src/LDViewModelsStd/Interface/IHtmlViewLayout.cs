/*
 * Two layout settings for HTML views, also declared on IFileViewLayout.
 */
namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IHtmlViewLayout
    {
        double HtmlButtonsPanelHeight { get; set; }

        bool CSharpVisible { get; set; }

    }
}
