using ObjCRuntime;
using UIKit;

namespace DrariTec.Maui;

/// <summary>
/// Entry point for the iOS app; hands control to UIKit with AppDelegate as the application
/// delegate.
/// </summary>
public class Program {
    // This is the main entry point of the application.
    static void Main(string[] args) {
        // if you want to use a different Application Delegate class from "AppDelegate"
        // you can specify it here.
        UIApplication.Main(args, null, typeof(DrariTec.Maui.Platforms.AppDelegate));
    }
}
