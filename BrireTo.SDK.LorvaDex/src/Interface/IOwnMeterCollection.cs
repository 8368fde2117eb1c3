/*
 * Exposes an observable collection of ILegacyCompliant meters. CloseAll<T> is constrained to
 * ILegacyCompliant types.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using System.Collections.ObjectModel;

    public interface IOwnMeterCollection
    {
        ObservableCollection<ILegacyCompliant> MeterCollection { get; }
        void CloseAll<T>() where T : ILegacyCompliant;
    }
}
