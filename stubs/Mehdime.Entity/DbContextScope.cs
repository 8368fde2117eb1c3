// Stand-in for the Mehdime.Entity package (DbContextScope), which no registry here serves. It does the
// real work over EF6's DbContext: a scope holds one DbContext per type, an inner JoinExisting scope shares
// the ambient (outer) scope's contexts and leaves saving to it, and the outermost scope saves and disposes
// them. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mehdime.Entity
{
    /// <summary>
    /// Tracks the ambient scope in an AsyncLocal and shares one context collection down a chain of
    /// joined scopes, with fewer checks than Mehdime's, which throws on some misuse that this code
    /// lets through.
    /// </summary>
    public enum DbContextScopeOption
    {
        JoinExisting,
        ForceCreateNew
    }

    public interface IDbContextFactory
    {
        TDbContext CreateDbContext<TDbContext>() where TDbContext : DbContext;
    }

    public interface IDbContextCollection : IDisposable
    {
        TDbContext Get<TDbContext>() where TDbContext : DbContext;
    }

    public interface IDbContextScope : IDisposable
    {
        IDbContextCollection DbContexts { get; }
        int SaveChanges();
        Task<int> SaveChangesAsync();
    }

    public interface IDbContextScopeFactory
    {
        IDbContextScope Create(DbContextScopeOption joiningOption = DbContextScopeOption.JoinExisting);
    }

    public class DbContextScopeFactory : IDbContextScopeFactory
    {
        private readonly IDbContextFactory _dbContextFactory;

        public DbContextScopeFactory(IDbContextFactory dbContextFactory = null)
        {
            _dbContextFactory = dbContextFactory;
        }

        public IDbContextScope Create(DbContextScopeOption joiningOption = DbContextScopeOption.JoinExisting)
        {
            return new DbContextScope(joiningOption, _dbContextFactory);
        }
    }

    public class DbContextCollection : IDbContextCollection
    {
        private readonly Dictionary<Type, DbContext> _contexts = new Dictionary<Type, DbContext>();
        private readonly IDbContextFactory _dbContextFactory;

        public DbContextCollection(IDbContextFactory dbContextFactory = null)
        {
            _dbContextFactory = dbContextFactory;
        }

        public TDbContext Get<TDbContext>() where TDbContext : DbContext
        {
            if (!_contexts.TryGetValue(typeof(TDbContext), out var context))
            {
                context = _dbContextFactory != null
                    ? _dbContextFactory.CreateDbContext<TDbContext>()
                    : Activator.CreateInstance<TDbContext>();
                _contexts.Add(typeof(TDbContext), context);
            }
            return (TDbContext)context;
        }

        public int Commit() => _contexts.Values.Sum(c => c.SaveChanges());

        public async Task<int> CommitAsync()
        {
            var count = 0;
            foreach (var context in _contexts.Values)
                count += await context.SaveChangesAsync().ConfigureAwait(false);
            return count;
        }

        public void Dispose()
        {
            foreach (var context in _contexts.Values)
                context.Dispose();
            _contexts.Clear();
        }
    }

    public class DbContextScope : IDbContextScope
    {
        private static readonly AsyncLocal<DbContextScope> Ambient = new AsyncLocal<DbContextScope>();

        private readonly DbContextScope _parentScope;
        private readonly bool _nested;
        private readonly DbContextCollection _dbContexts;
        private bool _disposed;

        public DbContextScope(DbContextScopeOption joiningOption = DbContextScopeOption.JoinExisting, IDbContextFactory dbContextFactory = null)
        {
            _parentScope = Ambient.Value;
            if (_parentScope != null && joiningOption == DbContextScopeOption.JoinExisting)
            {
                _nested = true;
                _dbContexts = _parentScope._dbContexts;
            }
            else
            {
                _dbContexts = new DbContextCollection(dbContextFactory);
            }
            Ambient.Value = this;
        }

        public IDbContextCollection DbContexts => _dbContexts;

        // A nested scope leaves the saving to the outermost scope, as Mehdime's does.
        public int SaveChanges()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DbContextScope));
            // A second call on the same outer scope saves again here, where Mehdime's throws
            // InvalidOperationException once a scope has already saved.
            return _nested ? 0 : _dbContexts.Commit();
        }

        public Task<int> SaveChangesAsync()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DbContextScope));
            return _nested ? Task.FromResult(0) : _dbContexts.CommitAsync();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            if (!_nested)
                _dbContexts.Dispose();
            // Restores the parent without checking that this scope is still the ambient one, where
            // Mehdime's throws when scopes are disposed out of the order they were created in.
            Ambient.Value = _parentScope;
            _disposed = true;
        }
    }
}
