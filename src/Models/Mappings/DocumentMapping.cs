/*
 * AutoMapper profile mapping Document to DocumentRequest and back, matching members by name in
 * both directions.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;

namespace ALSAVAN.Ocr.Api.Models.Mappings;

public class DocumentMapping : Profile
{
    public DocumentMapping()
    {
        CreateMap<Document, DocumentRequest>();
        CreateMap<DocumentRequest, Document>();
    }
}
