// Stand-in for Volo.Abp.Domain.Repositories and its EF Core implementation over the unit of work's DbContext.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Uow;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository
    {
    }

    public interface IReadOnlyRepository<TEntity> : IRepository where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<long> GetCountAsync(CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity
    {
        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default);

        // A member rather than an extension, so that callers without a using of this namespace reach it, as they do in ABP.
        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression,
            CancellationToken cancellationToken = default) where TProperty : class;
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public class EfCoreRepository<TEntity> : IRepository<TEntity> where TEntity : class, IEntity
    {
        public IUnitOfWorkManager UnitOfWorkManager { get; }

        public EfCoreRepository(IUnitOfWorkManager unitOfWorkManager)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }

        protected DbContext DbContext
            => (UnitOfWorkManager.Current ?? throw new AbpException($"A repository of {typeof(TEntity).Name} was used outside a unit of work.")).GetDbContext();

        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public virtual Task<DbContext> GetDbContextAsync() => Task.FromResult(DbContext);

        public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public virtual async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression,
            CancellationToken cancellationToken = default) where TProperty : class
        {
            var entry = DbContext.Entry(entity);
            if (entry.State != EntityState.Detached)
            {
                await entry.Collection(propertyExpression).LoadAsync(cancellationToken);
            }
        }

        /// <summary>
        /// includeDetails is ignored by every method in this class, so no navigation is ever
        /// included. ABP's repository applies its configured default includes when the flag is
        /// true.
        /// </summary>
        public virtual Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => DbSet.ToListAsync(cancellationToken);

        public virtual Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
            => DbSet.Where(predicate).ToListAsync(cancellationToken);

        public virtual Task<long> GetCountAsync(CancellationToken cancellationToken = default) => DbSet.LongCountAsync(cancellationToken);

        public virtual Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => DbSet.Where(predicate).SingleOrDefaultAsync(cancellationToken);

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // As ABP does, an entity inserted without its Guid id (e.g. made by the object mapper) gets a new one.
            if (entity is IEntity<Guid> { Id: var id } && id == Guid.Empty)
            {
                // The new id comes from Guid.NewGuid here, where ABP takes it from its
                // IGuidGenerator.
                DbContext.Entry(entity).Property(nameof(IEntity<Guid>.Id)).CurrentValue = Guid.NewGuid();
            }
            await DbSet.AddAsync(entity, cancellationToken);
            await SaveIfAsync(autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // No Guid ids are assigned here, so an entity added with Guid.Empty keeps it. ABP's
            // InsertManyAsync sets a missing id on each entity, as InsertAsync does.
            await DbSet.AddRangeAsync(entities, cancellationToken);
            await SaveIfAsync(autoSave, cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached)
            {
                DbSet.Update(entity);
            }
            await SaveIfAsync(autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity, false, cancellationToken);
            }
            await SaveIfAsync(autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.Remove(entity);
            await SaveIfAsync(autoSave, cancellationToken);
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.RemoveRange(entities.ToList());
            await SaveIfAsync(autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DeleteManyAsync(await DbSet.Where(predicate).ToListAsync(cancellationToken), autoSave, cancellationToken);
        }

        protected async Task SaveIfAsync(bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave)
            {
                await DbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public class EfCoreRepository<TEntity, TKey> : EfCoreRepository<TEntity>, IRepository<TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(IUnitOfWorkManager unitOfWorkManager) : base(unitOfWorkManager)
        {
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public virtual Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => DbSet.Where(IdEquals(id)).FirstOrDefaultAsync(cancellationToken);

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var id in ids)
            {
                await DeleteAsync(id, false, cancellationToken);
            }
            await SaveIfAsync(autoSave, cancellationToken);
        }

        protected static Expression<Func<TEntity, bool>> IdEquals(TKey id)
        {
            var parameter = Expression.Parameter(typeof(TEntity), "e");
            var body = Expression.Equal(Expression.Property(parameter, nameof(IEntity<TKey>.Id)), Expression.Constant(id, typeof(TKey)));
            return Expression.Lambda<Func<TEntity, bool>>(body, parameter);
        }
    }

    public static class RepositoryAsyncExtensions
    {
        public static async Task<TEntity> FirstOrDefaultAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity
            => await (await repository.GetQueryableAsync()).FirstOrDefaultAsync(predicate);

        public static async Task<int> CountAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate = null)
            where TEntity : class, IEntity
        {
            var queryable = await repository.GetQueryableAsync();
            return predicate == null ? await queryable.CountAsync() : await queryable.CountAsync(predicate);
        }

        public static async Task<bool> AnyAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity
            => await (await repository.GetQueryableAsync()).AnyAsync(predicate);

        public static async Task EnsurePropertyLoadedAsync<TEntity, TProperty>(this IRepository<TEntity> repository, TEntity entity,
            Expression<Func<TEntity, TProperty>> propertyExpression, CancellationToken cancellationToken = default)
            where TEntity : class, IEntity
            where TProperty : class
        {
            if (repository is EfCoreRepository<TEntity> efCore)
            {
                var entry = (await efCore.GetDbContextAsync()).Entry(entity);
                if (entry.State != EntityState.Detached)
                {
                    await entry.Reference(propertyExpression).LoadAsync(cancellationToken);
                }
            }
        }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default)
            => IsEfCore(queryable) ? queryable.FirstOrDefaultAsync(cancellationToken) : Task.FromResult(queryable.FirstOrDefault());

        public Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default)
            => IsEfCore(queryable) ? queryable.CountAsync(cancellationToken) : Task.FromResult(queryable.Count());

        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default)
            => IsEfCore(queryable) ? queryable.ToListAsync(cancellationToken) : Task.FromResult(queryable.ToList());

        private static bool IsEfCore<T>(IQueryable<T> queryable)
            => queryable.Provider is Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider;
    }
}
