using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Net;
using Uri = Android.Net.Uri;
using System.IO;
using Android.Util;
using Android.Database;
using Android.Provider;

namespace DrariTec.Droid
{
    public static class AndroidUtils
    {
        public static Uri GetUriFromFile(string filepath)
        {
#pragma warning disable CA1422 // Validate platform compatibility
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 24)
#pragma warning restore CA1422 // Validate platform compatibility
            {

                var context = global::Android.App.Application.Context;
                // FileProvider.GetUriForFile needs a provider registered under exactly this
                // authority, and the file must lie in one of its configured paths.
                string authority = global::Android.App.Application.Context.PackageName + ".fileProvider";
                Java.IO.File file = new Java.IO.File(filepath);
                return AndroidX.Core.Content.FileProvider.GetUriForFile(context, authority, file);
            }
            else
            {
                return Android.Net.Uri.Parse("file://" + filepath);
            }

        }
    }
}
