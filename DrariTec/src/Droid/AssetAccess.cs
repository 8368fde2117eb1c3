/*
 * Copies an asset path from the app package into the same relative path under the temp directory,
 * walking subfolders recursively. CopyFileOrDir treats a path whose asset listing is empty as a
 * file and passes it to CopyFile. Otherwise it creates the matching temp folder and recurses into
 * each child. Exceptions are written to the console instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.Res;
using Android.App;

namespace DrariTec.Droid
{
    class AssetAccess
	{
        public static void CopyFileOrDir(string path)
        {

            AssetManager assetManager = global::Android.App.Application.Context.Assets;
            string[] assets = null;
            try
            {
                assets = assetManager.List(path);
                // For example, "fonts" lists "a.ttf", so the call recurses into "fonts/a.ttf",
                // which lists nothing and is copied to the temp folder as fonts/a.ttf.
                if (assets.Length == 0)
                {
                    CopyFile(path);
                }
                else
                {
                    // The folder is created before its children are copied, because File.Create in
                    // CopyFile needs the parent folder to exist.
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), path));
                    for (int i = 0; i < assets.Length; ++i)
                    {
                        CopyFileOrDir(path + "/" + assets[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        private static void CopyFile(string filename)
        {
            AssetManager assetManager = global::Android.App.Application.Context.Assets;

            try
            {

                {
                    Stream assetStream = assetManager.Open(filename);
                    var filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);
                    // File.Create replaces any copy left from an earlier run.
                    FileStream fs = File.Create(filePath);

                    assetStream.CopyTo(fs);
                    assetStream.Close();
                    fs.Flush();
                    fs.Close();
                    fs = null;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
        }
    }

}
