/*
 * Registers AutoMapper maps in both directions between Archive and its ArchiveRequest and
 * ArchiveRespone subclasses; members are matched by name, so inherited Archive properties copy
 * across.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;

namespace ALSAVAN.Ocr.Api.Models.Mappings;

public class ArchiveMapping : Profile
{
    public ArchiveMapping()
    {
        CreateMap<Archive, ArchiveRequest>();
        CreateMap<ArchiveRequest, Archive>();
        CreateMap<Archive, ArchiveRespone>();
        CreateMap<ArchiveRespone, Archive>();
    }
}
