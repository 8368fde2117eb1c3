/*
 * Declares async access to an SQLite table of one entity type: lookups, filtered and ordered
 * listing, raw queries, and single or batch writes.
 */
using System.Linq.Expressions;
using SQLite;

namespace BrireTo.SDK.TeldeVex.Interface;

public interface IRepository<TEntity> where TEntity : IEntity, new()
{
    Task<List<TEntity>> Get();

    Task<TEntity?> Get(int id);

    Task<List<TEntity>> Get<TValue>(Expression<Func<TEntity, bool>>? predicate = null,
        Expression<Func<TEntity, TValue>>? orderBy = null);

    Task<TEntity?> Get(Expression<Func<TEntity, bool>> predicate);

    AsyncTableQuery<TEntity> AsQueryable();

    Task<int> Insert(TEntity entity);

    Task<int> Update(TEntity entity);

    Task<int> Delete(TEntity entity);

    /// <summary>
    /// The strings are bound in order to the query's parameters.
    /// </summary>
    Task<List<TEntity>> QueryAsync(string query, params string[] strings);

    Task<int> Delete(IEnumerable<TEntity> entities);
}
