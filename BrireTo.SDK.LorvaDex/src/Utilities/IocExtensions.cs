using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// MvvmLight-style lookup on the toolkit's Ioc: false, with instance left null, when no provider
/// is configured or no service of that type is registered.
/// </summary>
public static class IocExtensions
{
    public static bool TryGetInstance<T>(this Ioc ioc, out T instance) where T : class
    {
        try
        {
            instance = ioc.GetService<T>();
        }
        catch (InvalidOperationException)
        {
            instance = null;
        }
        return instance != null;
    }
}
