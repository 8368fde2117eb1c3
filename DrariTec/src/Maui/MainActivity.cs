using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LorvaDex.Utilities;

namespace DrariTec.Maui
{
    /// <summary>
    /// These configuration changes are handled in place, so rotating, resizing or switching theme
    /// does not recreate the activity.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        /// <summary>
        /// The base method is never called, so the back button never closes the activity or the
        /// app.
        /// </summary>
        public override void OnBackPressed()
        {
            Microsoft.Maui.Controls.Application.Current?.MainPage?.SendBackButtonPressed();
            // Mark this as handled since we've navigated back (or the the Pagestate overrides),
            // but don't let things proceed farther in the stack and close the app.
        }
    }
}
