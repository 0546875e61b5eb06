/*
 * Repository for ArchivalFond records with int keys; all data access comes from the generic async
 * base, which receives the injected database context.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class ArchivalFondRepository : AsyncGenericRepository<ArchivalFond, int>, IArchivalFondRepository
    {
        private readonly ALSAVANDbContext _context;
        public ArchivalFondRepository(ALSAVANDbContext context) : base(context)
        {
            _context = context;
        }
    }
}
