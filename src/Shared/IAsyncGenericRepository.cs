using System.Linq.Expressions;

namespace ALSAVAN.Shared.Common.Interfaces.Repository;

public interface IAsyncGenericRepository<T, TKey> where T : class
{
    /// <summary>Every row, or only the rows not deleted or deactivated when includeDeleted is false.</summary>
    IQueryable<T> All(bool includeDeleted = false);
    IQueryable<T> FindAll(Expression<Func<T, bool>> expression = null);
    T FindByCondition(Expression<Func<T, bool>> expression, bool trackChanges = false);
    Task<T> GetByKeyAsync(TKey key, bool trackChanges = false);
    void Add(T entity);
    Task AddAsync(T entity);
    Task AddRangeAsync(IEnumerable<T> entities);
    void Update(T entity);
    void UpdateRange(IEnumerable<T> entities);
    void DeleteRange(IEnumerable<T> entities);
}
