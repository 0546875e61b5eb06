/*
 * Repository for DocumentForm records with int keys, passing the database context to the generic
 * async base and storing nothing itself.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class DocumentFormRepository : AsyncGenericRepository<DocumentForm, int>, IDocumentFormRepository
    {
        public DocumentFormRepository(ALSAVANDbContext context) : base(context)
        {
        }
    }
}
