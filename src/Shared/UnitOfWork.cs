/*
 * Wraps one DbContext, so saving calls its SaveChanges directly. It holds at most one transaction
 * at a time, begun with a chosen isolation level. Commit and rollback both dispose that
 * transaction and clear the field, and with no open transaction they do nothing.
 */
using System.Data;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ALSAVAN.Shared.Common.Bases.Repositories;

/// <summary>Saves what the repositories of one request track, in one DbContext.</summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly DbContext _dbContext;
    private IDbContextTransaction _transaction;

    public UnitOfWork(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<int> CommitChangesAsync() => _dbContext.SaveChangesAsync();

    public int CommitChanges() => _dbContext.SaveChanges();

    public void BeginTransaction(IsolationLevel isolationLevel)
    {
        _transaction = _dbContext.Database.BeginTransaction(isolationLevel);
    }

    public void CommitTransaction()
    {
        _transaction?.Commit();
        _transaction?.Dispose();
        _transaction = null;
    }

    /// <summary>
    /// Each call builds a new repository over the same context, so whatever it tracks is saved by
    /// CommitChanges or CommitChangesAsync.
    /// </summary>
    public IAsyncGenericRepository<T, int> repository<T>() where T : Bases.BaseEntity<int> => new AsyncGenericRepository<T, int>(_dbContext);

    public void RollbackTransaction()
    {
        _transaction?.Rollback();
        _transaction?.Dispose();
        _transaction = null;
    }
}
