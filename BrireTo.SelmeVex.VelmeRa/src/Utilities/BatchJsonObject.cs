/************************************************************************
** DESCRIPTION:
** Supressable is a wrapper around a JObject (JSON object) that permits changes to be batched together and result in a single event
*************************************************************************/

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   /// <summary>
   /// Collection changes only set a flag. Subscribers hear nothing until BroadcastChanged is
   /// called, so many edits produce one event.
   /// </summary>
   public class BatchJsonObject : JObject, IDisposable
   {
      public event EventHandler SupressableChanged;

      bool changed;
      bool isDisposed;

      public BatchJsonObject() : base()
      {
         CollectionChanged += JSupressableContainer_CollectionChanged;
      }

      void JSupressableContainer_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         changed = true;
      }

      /// <summary>
      /// Raises SupressableChanged only if any change happened since construction. The flag is
      /// never cleared in this class, so every later call fires again.
      /// </summary>
      public void BroadcastChanged()
      {
         if (changed)
         {
            SupressableChanged?.Invoke(this, new EventArgs());
         }
      }

      /// <summary>
      /// Unhooks the handler once. After disposal, changes no longer set the flag.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (!isDisposed)
         {
            if (disposing)
            {
               CollectionChanged -= JSupressableContainer_CollectionChanged;
            }

            isDisposed = true;
         }
      }

      public void Dispose()
      {
         // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
         Dispose(disposing: true);
      }
   }
}
