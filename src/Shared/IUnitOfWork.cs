using System.Data;
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Shared.Common.Interfaces.Repository;

public interface IUnitOfWork
{
    Task<int> CommitChangesAsync();
    int CommitChanges();
    void BeginTransaction(IsolationLevel isolationLevel);
    void CommitTransaction();
    void RollbackTransaction();
    /// <summary>A repository over any entity of the context, for entities without their own.</summary>
    IAsyncGenericRepository<T, int> repository<T>() where T : BaseEntity<int>;
}
