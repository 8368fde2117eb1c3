/*
 * Holds eight public string constants whose values match their own member names, giving one shared
 * place to refer to these page identifiers instead of repeating string literals.
 */
namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    public class SpartanPageLocator
    {
        public const string DosimeterPage = "DosimeterPage";
        public const string AddMeterPage = "AddMeterPage";
        public const string DosimeterFilePage = "DosimeterFilePage";
        public const string PdfView = "PdfView";
        public const string HVMPage = "HVMPage";
        public const string Model831APage = "Model831APage";
        public const string SoundAdvisorPage = "SoundAdvisorPage";
        public const string SettingsPage = "SettingsPage";
    }
}
