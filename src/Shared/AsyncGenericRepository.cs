/*
 * Provides one EF Core repository per entity type over an injected DbContext. All hides deleted,
 * temporarily deleted and deactivated rows unless asked not to, while FindAll, FindByCondition and
 * GetByKeyAsync apply no status filter. The write methods only change what the context tracks, and
 * nothing is written until the unit of work saves.
 */
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Web;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Repositorires.Base;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.EntityFrameworkCore;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Shared.Common.Bases.Repositories;

/// <summary>
/// EF Core repository. Writes are only tracked here; IUnitOfWork.CommitChangesAsync saves them.
/// </summary>
public class AsyncGenericRepository<T, TKey> : IAsyncGenericRepository<T, TKey>, IPaging<T> where T : BaseEntity<TKey>
{
    private readonly DbContext _dbContext;
    protected DbSet<T> Set => _dbContext.Set<T>();

    public AsyncGenericRepository(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public IQueryable<T> All(bool includeDeleted = false)
    {
        // includeDeleted true returns every row, including those with status 97, 98 or 99.
        return includeDeleted
            ? Set
            : Set.Where(e => e.Status != EntityStatus.DELETED && e.Status != EntityStatus.DECACTIVE
                             && e.Status != EntityStatus.TEMPORARY_DELETE);
    }

    public IQueryable<T> FindAll(Expression<Func<T, bool>> expression = null)
    {
        return expression == null ? Set : Set.Where(expression);
    }

    public T FindByCondition(Expression<Func<T, bool>> expression, bool trackChanges = false)
    {
        return trackChanges ? Set.FirstOrDefault(expression) : Set.AsNoTracking().FirstOrDefault(expression);
    }

    public async Task<T> GetByKeyAsync(TKey key, bool trackChanges = false)
    {
        var query = trackChanges ? Set : Set.AsNoTracking();
        return await query.FirstOrDefaultAsync(e => e.Id.Equals(key));
    }

    public IQueryable<T> DefaultFilterPagination(FilteredPagination paging)
    {
        // Built on All(true), so deleted rows are included; the query is URL-decoded and parsed as
        // a Dynamic LINQ predicate.
        return string.IsNullOrEmpty(paging?.query) ? All(true) : All(true).Where(HttpUtility.UrlDecode(paging.query));
    }

    public void Add(T entity) => Set.Add(entity);

    public async Task AddAsync(T entity) => await Set.AddAsync(entity);

    public async Task AddRangeAsync(IEnumerable<T> entities) => await Set.AddRangeAsync(entities);

    /// <summary>
    /// When another instance with the same key is already tracked, the values are copied onto it,
    /// so a caller may load a row tracked and then update a copy of it.
    /// </summary>
    public void Update(T entity)
    {
        // Set.Local holds only instances the context already tracks, so this lookup never queries
        // the database.
        var tracked = Set.Local.FirstOrDefault(e => e.Id.Equals(entity.Id));
        if (tracked != null && !ReferenceEquals(tracked, entity))
            _dbContext.Entry(tracked).CurrentValues.SetValues(entity);
        else
            Set.Update(entity);
    }

    public void UpdateRange(IEnumerable<T> entities)
    {
        foreach (var entity in entities)
            Update(entity);
    }

    /// <summary>
    /// Rows are removed outright on save, not given a deleted status.
    /// </summary>
    public void DeleteRange(IEnumerable<T> entities) => Set.RemoveRange(entities);
}
