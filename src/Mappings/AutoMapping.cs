/*
 * AutoMapper profile whose constructor defines no type maps of its own.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;

namespace ALSAVAN.Ocr.Api.Mappings;
public class AutoMapping : Profile
{
    public AutoMapping()
    {
        
    }
}
