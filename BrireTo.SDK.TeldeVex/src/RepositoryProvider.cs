/*
 * Builds a path-backed repository and awaits its initialization, so the returned repository
 * already has its connection and table.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TeldeVex.Interface;

namespace BrireTo.SDK.TeldeVex;

public class RepositoryProvider(ILogProvider? logProvider) : IRepositoryProvider
{
    public async Task<IRepository<T>> GetRepository<T>(string path) where T : IEntity, new()
    {
        var repo = new Repository<T>(path, logProvider);

        await repo.Initialized;

        return repo;
    }
}
