/*
 * Meter collection that holds nothing; both close methods do nothing.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace DrariTec.Utilities
{
    public class NullOwnMeterCollection : IOwnMeterCollection
    {
        /// <summary>
        /// Has no setter and is never assigned, so it is always null.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ILegacyCompliant> MeterCollection { get; }

        public void CloseAll<T>() where T : ILegacyCompliant
        {
        }

        public void CloseAllSpartans()
        {
        }
    }
}
