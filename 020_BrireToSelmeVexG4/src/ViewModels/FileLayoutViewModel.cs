using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// The object a data-file tab injects into its report page as "Bridge": the page's layout and
    /// chart calls go to the file view model it is set to, which the tab may swap.
    /// </summary>
    public class FileLayoutViewModel
    {
        public FileLayoutViewModel(IFileViewLayout fileViewLayout)
        {
            FileViewLayout = fileViewLayout;
        }

        public IFileViewLayout FileViewLayout { get; set; }

        public double HtmlButtonsPanelHeight { get => FileViewLayout.HtmlButtonsPanelHeight; set => FileViewLayout.HtmlButtonsPanelHeight = value; }
        public bool CSharpVisible { get => FileViewLayout.CSharpVisible; set => FileViewLayout.CSharpVisible = value; }
        public bool HvmGraphsVisible { get => FileViewLayout.HvmGraphsVisible; set => FileViewLayout.HvmGraphsVisible = value; }
        public bool UseHtmlGraphs => FileViewLayout.UseHtmlGraphs;

        public void GenerateReport() => FileViewLayout.GenerateReport();
        public JObject UpdateChartInfo(JObject info) => FileViewLayout.UpdateChartInfo(info);
        public JObject GetChartInfo() => FileViewLayout.GetChartInfo();
        public JObject ExcludeIncludeDecay(JObject info) => FileViewLayout.ExcludeIncludeDecay(info);
        public JObject ObtainSummaryInfo(JObject info) => FileViewLayout.ObtainSummaryInfo(info);
    }
}
