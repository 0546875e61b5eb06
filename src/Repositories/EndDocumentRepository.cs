/*
 * Repository for EndDocument records with Guid keys, passing the database context to the generic
 * async base and storing nothing itself.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class EndDocumentRepository : AsyncGenericRepository<EndDocument, Guid>, IEndDocumentRepository
    {
        public EndDocumentRepository(ALSAVANDbContext context) : base(context)
        {
        }
    }
}
