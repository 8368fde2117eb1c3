/*
 * Holds one settable instance of T for the IDependencyWrapper<T> contract.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrireTo.SDK.LorvaDex.Interface;

public class DependencyWrapper<T> : IDependencyWrapper<T>
{
    public T Instance { get; set; } = default!;
}
