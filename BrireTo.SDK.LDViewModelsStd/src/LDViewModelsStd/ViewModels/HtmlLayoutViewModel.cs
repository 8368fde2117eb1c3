/*
 * Wraps an injected HTML view layout, switching its C# panel on or off and exposing its
 * buttons-panel height as a property. Showing the C# panel also broadcasts a
 * "GoToMaintenanceCalibrateTab" message on the default weak-reference messenger, carrying the
 * calScreen flag. Disposal clears the layout reference once and marks the model disposed.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public class HtmlLayoutViewModel : ReactiveObservableBase
    {
        #region Private Properties

        private bool _isDisposed;

        #endregion

        #region Public Properties

        public IHtmlViewLayout HtmlViewLayout { get; set; }

        public HtmlLayoutViewModel(IHtmlViewLayout htmlViewLayout)
        {
            HtmlViewLayout = htmlViewLayout;
        }

        #endregion

        public void ShowHtml()
        {
            HtmlViewLayout.CSharpVisible = false;
        }

        public void ShowCSharp(bool calScreen = false)
        {
            HtmlViewLayout.CSharpVisible = true;
            // Sent after the panel is made visible; the flag is passed through unchanged and
            // defaults to false.
            WeakReferenceMessenger.Default.Send(new MessagePayload("GoToMaintenanceCalibrateTab", calScreen));
        }

        public void SetNavPanelHeight(double height)
        {
            NavPanelHeight = height;
        }

        /// <summary>
        /// There is no backing field, so reads and writes go straight to the layout and need
        /// HtmlViewLayout to be non-null.
        /// </summary>
        public double NavPanelHeight
        {
            get { return HtmlViewLayout.HtmlButtonsPanelHeight; }
            set { HtmlViewLayout.HtmlButtonsPanelHeight = value; }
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
                // Because of this guard, a second Dispose call does only the base call.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        HtmlViewLayout = null;
                    }

                    IsDisposed = true;
                }
            }
            finally
            {
                // Runs in finally, so base cleanup happens even if the body throws.
                base.Dispose(disposing);
            }
        }
    }
}
