using System;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class SampleConfigDocument : AbstractEntity<int>
{
    public string Name { get; set; }

    public string Note { get; set; }

    public string TemplatePath { get; set; }

    public bool? IsConfirm { get; set; }

    public string FileName { get; set; }

    public ApiEnums.StatusActive SampleConfigDocumentStatus { get; set; }

    public string ReasonChange { get; set; }

    public ApiEnums.TypeDocument? Type { get; set; }

    /// <summary>
    /// Both orientation file names are nullable, so a template may set only one of them.
    /// </summary>
    public string? LandscapeTemplateFileName { get; set; }

    public string? PortraitTemplateFileName { get; set; }

    /// <summary>
    /// A plain int, not an enum, unlike Type and SampleConfigDocumentStatus.
    /// </summary>
    public int TemplateType { get; set; }

    /// <summary>
    /// Cấu trúc thư mục lưu trữ (JSON array)
    /// </summary>
    public string? FolderStructure { get; set; }

    /// <summary>
    /// Cấu trúc tên file (JSON array)
    /// </summary>
    public string? FileNameStructure { get; set; }
}
