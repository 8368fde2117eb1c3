/*
 * A disposable file view layout whose chart and report operations take and return JSON.
 */
using System;

using BrireTo.SDK.LorvaDex.Interface;

using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IFileViewLayout : IFileViewModelBase, IDisposable
    {
        /// <summary>
        /// This has the same name and type as in IHtmlViewLayout, though neither interface inherits
        /// the other. One public property in a class satisfies both.
        /// </summary>
        double HtmlButtonsPanelHeight { get; set; }

        bool CSharpVisible { get; set; } 

        bool HvmGraphsVisible { get; set; }

        bool UseHtmlGraphs { get; }

        void GenerateReport();

        JObject UpdateChartInfo(JObject info);

        JObject GetChartInfo();

        JObject ExcludeIncludeDecay(JObject info);

        JObject ObtainSummaryInfo(JObject info);
    }
}
