/*
 * Anything exposing a read-only integer Id.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHasId
{
    int Id { get; }
}
