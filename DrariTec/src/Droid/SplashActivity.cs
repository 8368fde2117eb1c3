/*
 * Splash-screen activity that copies the bundled "Content" assets on a background task each time
 * it resumes. Back presses are ignored while it is shown.
 */
using Android.App;
using AndroidX.AppCompat.App;
using Android.Util;
using Android.OS;
using Android.Content.PM;

namespace DrariTec.Droid
{
    /// <summary>
    /// NoHistory keeps this activity off the back stack once it is left. MainLauncher is false, so
    /// it is not the app's launcher entry.
    /// </summary>
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = false, NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {
        static readonly string TAG = "X:" + typeof(SplashActivity).Name;

        public override void OnCreate(Bundle? savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.Debug(TAG, "SplashActivity.OnCreate");
        }

        // Launches the startup task
        protected override void OnResume()
        {
            base.OnResume();
            // The task runs SimulateStartup on the thread pool, off the UI thread. OnResume runs
            // on every resume, so the copy can start more than once.
            System.Threading.Tasks.Task startupWork = new System.Threading.Tasks.Task(() => { SimulateStartup(); });
            startupWork.Start();
        }

        // Prevent the back button from canceling the startup process
        public override void OnBackPressed() { }

        // Copies the content assets behind the splash screen
        void SimulateStartup()
        {
            // The asset copy is the only startup work done here.
            AssetAccess.CopyFileOrDir("Content");
            Log.Debug(TAG, "Startup work is finished - starting MainActivity.");
        }
    }
}
