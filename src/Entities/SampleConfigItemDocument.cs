using System;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class SampleConfigItemDocument
{
}
