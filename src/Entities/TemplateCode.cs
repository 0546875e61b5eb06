/*
 * Template code definition whose code, function type, status, description, name and data type are
 * all plain strings.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class TemplateCode : AbstractEntity
{
    public string Code { get; set; }
    public string FunctionType { get; set; }
    public string FunctionStatus { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    public string DataType { get; set; }
}
