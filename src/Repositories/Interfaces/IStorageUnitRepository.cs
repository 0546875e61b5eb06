/*
 * Generic async repository for StorageUnit rows keyed by Guid, adding nothing.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Interfaces.Repository;

namespace ALSAVAN.Ocr.Api.Repositories.Interfaces;

public interface IStorageUnitRepository : IAsyncGenericRepository<StorageUnit, Guid>
{
}
