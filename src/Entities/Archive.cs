/*
 * Adds nullable Level and OcrStatus to the partial Archive class; the context defaults Level to 1.
 */
using System;
using System.Collections.Generic;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class Archive
{
    public int? Level { get; set; }

    // ai check

    // OCR
    public ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr? OcrStatus { get; set; }
}
