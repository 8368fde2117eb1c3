using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// A reactive object whose Activator callers start and stop (models, comm adapters, view models).
/// </summary>
public interface IActivatableReactiveObject : IActivatableViewModel, IReactiveObject
{
}
