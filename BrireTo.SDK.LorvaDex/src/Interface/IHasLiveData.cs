/*
 * Lets an object expose an observable model of its live data.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHasLiveData
{
	ObservableObject LiveData { get; }
}
