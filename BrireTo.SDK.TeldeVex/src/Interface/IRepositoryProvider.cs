/*
 * Declares an async factory that yields a ready repository for a database path.
 */
namespace BrireTo.SDK.TeldeVex.Interface;

public interface IRepositoryProvider
{
    Task<IRepository<T>> GetRepository<T>(string path) where T : IEntity, new();
}
