/*
 * Exposes one read-only value of type T for a filter attribute.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IFilterAttribute<T>
{
    T Value {get;}
}
