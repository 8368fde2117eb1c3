/*
 * Wraps one instance of T, exposed through a get-only Instance property.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IDependencyWrapper<T>
{
    T Instance { get; }
}
