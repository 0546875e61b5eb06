/*
 * UnitPriceItem repository with int keys, whose queries all come from the generic async base; it
 * only keeps the context.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;

namespace ALSAVAN.Ocr.Api.Repositories;

public class UnitPriceItemRepository(ALSAVANDbContext context) :
    AsyncGenericRepository<UnitPriceItem, int>(context), IUnitPriceItemRepository
{
    private readonly ALSAVANDbContext _context = context;
}
