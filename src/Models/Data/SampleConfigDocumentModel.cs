/*
 * Request and response shapes built on SampleConfigDocument. The request adds a list of items, and
 * each item can hold Children, which gives a two-level tree.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class SampleConfigDocumentModel
{
}

public class SampleConfigDocumentRespone:SampleConfigDocument
{
}
public class SampleConfigDocumentRequest : SampleConfigDocument
{
    public List<SampleConfigItemDocumentRequest>? SampleConfigDocumentItems { get; set; }
}

public class SampleConfigItemDocumentRequest : SampleConfigItemDocument
{
    public List<SampleConfigItemDocument>? Children { get; set; }
}
