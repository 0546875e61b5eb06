/*
 * Repository for SampleConfigDocument records with int keys; the constructor hands the database
 * context to the generic async base, and the class adds no queries.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class SampleConfigDocumentRepository : AsyncGenericRepository<SampleConfigDocument, int>, ISampleConfigDocumentRepository
    {
        private readonly ALSAVANDbContext _context;
        public SampleConfigDocumentRepository(ALSAVANDbContext context) : base(context)
        {
            _context = context;
        }
    }
}
