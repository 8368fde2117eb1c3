/*
 * Extension helpers for the registry and scroll viewers. CopySubKey recursively copies every value
 * and subkey of one open key into another. ScrollToDelta scrolls vertically by a scaled, inverted
 * delta.
 */
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrireTo.SelmeVex.G4.Helpers;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public static class MiscExtensions
{
  public static void CopySubKey(this RegistryKey src, RegistryKey dest)
  {
    // Each recursion level has its own catch, so a failure inside one subkey stops only that
    // subkey's copy and the parent carries on. No error is reported.
    try
    {
      //Copy the names
      foreach (string name in src.GetValueNames())
      {
        //get the value and copy it
        object? val = src.GetValue(name);
        // The value kind is copied as well, so numeric and string values keep their registry type.
        dest.SetValue(name, val!, src.GetValueKind(name));
      }

      foreach (string subName in src.GetSubKeyNames())
      {
        //open the subkey
        using (RegistryKey? subSrc = src.OpenSubKey(subName, false))
        {
          //create the dest subkey
          using RegistryKey? subDest = dest.CreateSubKey(subName);
          //recurse
          CopySubKey(subSrc!, subDest!);
        }
      }
    }
    catch
    {
      // ignored
    }
  }

  public static void ScrollToDelta(this ScrollViewer scroller, double delta)
  {
    // A positive delta moves the view up: a delta of 120 subtracts 72 from the offset.
    scroller.ScrollToVerticalOffset(scroller.VerticalOffset - (delta * 0.6));
  }
}
