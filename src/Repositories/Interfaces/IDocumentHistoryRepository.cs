/*
 * Generic async repository for DocumentHistory rows keyed by int, adding nothing.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Interfaces.Repository;

namespace ALSAVAN.Ocr.Api.Repositories.Interfaces;

public interface IDocumentHistoryRepository : IAsyncGenericRepository<DocumentHistory, int>
{
}
