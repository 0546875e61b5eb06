/*
 * Registers four AutoMapper maps, pairing SampleConfigDocument with both its Request and Respone
 * types in each direction, so either type can be built from the entity or turned back into it.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;

namespace ALSAVAN.Ocr.Api.Models.Mappings;

public class SampleConfigDocumentMapping : Profile
{
    public SampleConfigDocumentMapping()
    {
        CreateMap<SampleConfigDocument, SampleConfigDocumentRequest>();
        CreateMap<SampleConfigDocumentRequest, SampleConfigDocument>();

        CreateMap<SampleConfigDocument, SampleConfigDocumentRespone>();
        CreateMap<SampleConfigDocumentRespone, SampleConfigDocument>();
    }
}
