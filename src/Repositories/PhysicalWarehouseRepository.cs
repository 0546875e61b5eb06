/*
 * Repository for PhysicalWarehouse records with int keys; the generic async base supplies every
 * operation and receives the database context through the constructor.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories
{
    public class PhysicalWarehouseRepository : AsyncGenericRepository<PhysicalWarehouse, int>, IPhysicalWarehouseRepository
    {
        private readonly ALSAVANDbContext _context;
        public PhysicalWarehouseRepository(ALSAVANDbContext context) : base(context)
        {
            _context = context;
        }
    }
}
