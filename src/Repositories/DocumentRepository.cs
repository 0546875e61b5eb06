/*
 * Repository for Document records with int keys, relying entirely on the generic async base that
 * is given the injected database context.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class DocumentRepository : AsyncGenericRepository<Document, int>, IDocumentRepository
    {
        private readonly ALSAVANDbContext _context;
        public DocumentRepository(ALSAVANDbContext context) : base(context)
        {
            _context = context;
        }
    }
}
