using System.Data;

namespace ALSAVAN.Shared.Common.Interfaces.Repository;

public interface IUnitOfWork
{
    Task<int> CommitChangesAsync();
    int CommitChanges();
    void BeginTransaction(IsolationLevel isolationLevel);
    void CommitTransaction();
    void RollbackTransaction();
}
