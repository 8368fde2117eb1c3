/*
 * Implements the repository over sqlite-net's async connection. When built from a path, the
 * constructor starts Initialize and exposes it as Initialized, and callers must await it before
 * any other call, because every method dereferences the connection that Initialize assigns. When
 * built from an existing connection, no setup runs and that connection is used as given. Apart
 * from that setup, the methods pass straight through to the connection.
 */
using System.Linq.Expressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TeldeVex.Interface;
using SQLite;

namespace BrireTo.SDK.TeldeVex;

public class Repository<TEntity> : IRepository<TEntity>
    where TEntity : IEntity, new()
{
    private readonly string _dbPath;
    private readonly ILogFile? _log;
    private SQLiteAsyncConnection? _db;

    public Repository(string dbPath, ILogProvider? logProvider)
    {
        _dbPath = dbPath;
        _log = logProvider?.GetLog(BrireTo.SDK.LorvaDex.Core.LogType.GeneralLog);
        Initialized = Initialize();
    }

    public Repository(SQLiteAsyncConnection db, ILogProvider? logProvider)
    {
        _log = logProvider?.GetLog(BrireTo.SDK.LorvaDex.Core.LogType.GeneralLog);
        _db = db;
    }

    public Task Initialized { get; private set; }

    private async Task Initialize()
    {
        // This is recorded before the connection is used, because using it may create the file;
        // only a file that was absent at this point gets access granted afterwards.
        var ensureAccess = !File.Exists(_dbPath);
        _db = new SQLiteAsyncConnection(_dbPath);
        var type = typeof(TEntity);

        // The table is looked up by the entity type's name. An empty or missing column list means
        // the table does not exist yet, so it is created from the type's mapping.
        var tableInfo = await _db.GetTableInfoAsync(type.Name);
        if ((tableInfo?.Count ?? 0) == 0)
            await _db.CreateTablesAsync(CreateFlags.None, type).ConfigureAwait(false);

        if (ensureAccess) _dbPath.GrantAccessToFile();
    }

    public AsyncTableQuery<TEntity> AsQueryable()
    {
        return _db!.Table<TEntity>();
    }

    public async Task<List<TEntity>> Get()
    {
        return await _db!.Table<TEntity>().ToListAsync();
    }

    public async Task<List<TEntity>> Get<TValue>(Expression<Func<TEntity, bool>>? predicate = null,
        Expression<Func<TEntity, TValue>>? orderBy = null)
    {
        var query = _db!.Table<TEntity>();

        // An expression that cannot be translated is logged and the failure passed on to the caller,
        // so the query never runs with only part of its filter or ordering.
        try
        {
            if (predicate != null) query = query.Where(predicate);

            if (orderBy != null) query = query.OrderBy(orderBy);
        }
        catch (Exception ex)
        {
            _log?.Error(ex, LogLevel.Error);
            throw;
        }

        return await query.ToListAsync();
    }

    public async Task<TEntity?> Get(int id)
    {
        // Looks up the row by primary key and yields null when no row matches.
        return await _db!.FindAsync<TEntity>(id);
    }

    public async Task<TEntity?> Get(Expression<Func<TEntity, bool>> predicate)
    {
        return await _db!.FindAsync<TEntity>(predicate);
    }

    public async Task<int> Insert(TEntity entity)
    {
        return await _db!.InsertAsync(entity!);
    }

    public async Task<int> Update(TEntity entity)
    {
        return await _db!.UpdateAsync(entity!);
    }

    public async Task<int> Delete(TEntity entity)
    {
        return await _db!.DeleteAsync(entity);
    }

    public Task<List<TEntity>> QueryAsync(string query, params string[] strings)
    {
        return _db!.QueryAsync<TEntity>(query, strings);
    }

    public async Task<int> Delete(IEnumerable<TEntity> entities)
    {
        // An empty sequence, or one whose first element is null, deletes nothing and returns 0.
        var entity = entities.FirstOrDefault();

        if (entity != null)
        {
            var idList = entities.Distinct().Select(e => e.IdStr).ToList();
            // The table name comes from the runtime type of the first entity, and each IdStr is
            // bound as a parameter. For three distinct entities of type Item, the SQL is DELETE
            // FROM Item WHERE Id in (?,?,?).
            var typeName = entity.GetType().Name;
            var placeholders = string.Join(",", idList.Select(_ => "?"));
            var sql = $"DELETE FROM {typeName} WHERE Id in ({placeholders})";
            return await _db!.ExecuteAsync(sql, idList.Cast<object>().ToArray());
        }

        return 0;
    }
}
