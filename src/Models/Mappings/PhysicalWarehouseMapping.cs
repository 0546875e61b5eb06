/*
 * Registers AutoMapper maps in both directions between PhysicalWarehouse and
 * PhysicalWarehouseRequest, with members matched by name.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
namespace ALSAVAN.Ocr.Api.Models.Mappings;
public class PhysicalWarehouseMapping : Profile
{
    public PhysicalWarehouseMapping()
    {
        CreateMap<PhysicalWarehouse, PhysicalWarehouseRequest>();
        CreateMap<PhysicalWarehouseRequest, PhysicalWarehouse>();
    }
}
