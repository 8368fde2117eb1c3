using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// The page script's "Bridge" for a file view: switches between the HTML and the native view
    /// and sets the height of the HTML buttons panel, on the file view's layout (the file
    /// counterpart of HtmlLayoutViewModel).
    /// </summary>
    public class FileLayoutViewModel : ReactiveObservableBase
    {
        private bool _isDisposed;

        public IFileViewLayout FileViewLayout { get; set; }

        public FileLayoutViewModel(IFileViewLayout fileViewLayout)
        {
            FileViewLayout = fileViewLayout;
        }

        public void ShowHtml()
        {
            FileViewLayout.CSharpVisible = false;
        }

        public void ShowCSharp(bool calScreen = false)
        {
            FileViewLayout.CSharpVisible = true;
            WeakReferenceMessenger.Default.Send(new MessagePayload("GoToMaintenanceCalibrateTab", calScreen));
        }

        public void SetNavPanelHeight(double height)
        {
            NavPanelHeight = height;
        }

        public double NavPanelHeight
        {
            get { return FileViewLayout.HtmlButtonsPanelHeight; }
            set { FileViewLayout.HtmlButtonsPanelHeight = value; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
            set { this.RaiseAndSetIfChanged(ref _isDisposed, value); }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                        FileViewLayout = null;
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
