/*
 * Narrows ISlmMeterViewModel so that MyModel is typed I831AMeterModel. A reference typed as the
 * base interface still gets the base property.
 */
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface I831AMeterViewModel : ISlmMeterViewModel
    {
        new I831AMeterModel MyModel { get; }


    }
}
