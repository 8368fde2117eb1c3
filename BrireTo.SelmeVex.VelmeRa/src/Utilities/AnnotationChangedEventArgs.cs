/*
 * Event data that carries one AnnotChange value, set through a public field after parameterless
 * construction.
 */
using BrireTo.SelmeVex.VelmeRa.Legacy;
using System;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   public class AnnotationChangedEventArgs : EventArgs
   {
      public AnnotChange noteChange;
      public AnnotationChangedEventArgs() : base() { }
   }
}
