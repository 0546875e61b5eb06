/*
 * Three request types: DocsRenderingExportRequest bundles optional template, type, date-range,
 * folder and function filters with a list of ConfigFormRequest entries;
 * DocsRenderingExportRequest2 holds only a folder id and exportType; each ConfigFormRequest
 * describes one form field by a Check flag, code, name, Num and type.
 */
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocsRenderingExportRequest
{
    public int? SampleConfigDocumentId { get; set; }
    public int? Type { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? FromDate { get; set; }

    public List<ConfigFormRequest>? ConfigInputForm { get; set; }
    public string? FunctionType { get; set; }
    public int? FolderId { get; set; }
    public string? TemplateName { get; set; }
    public string? FolderName { get; set; }
    
}

public class DocsRenderingExportRequest2
{
    public int? FolderId { get; set; }
    public int? exportType { get; set; }

}

public class ConfigFormRequest
{
    public bool Check { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public int Num { get; set; }
    public string? Type { get; set; }
}
