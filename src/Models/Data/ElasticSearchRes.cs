/*
 * Holds one search hit: the document id and object, highlight fragments grouped by field, and
 * optional file metadata such as extension, path, name and creation time.
 */
using System;
using System.Collections.Generic;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class highlights
{
    public List<string>? title { get; set; }
    public List<string>? content { get; set; }
    public List<string>? content_value { get; set; }
}

public class ElasticSearchRes
{
    public int document_id { get; set; }
    public document? document { get; set; }

    public highlights? highlights { get; set; }

    public int? sample_config_document_id { get; set; }

    /// <summary>
    /// The @ prefix is verbatim-identifier syntax, so the property name is simply extension.
    /// </summary>
    public string? @extension { get; set; }

    public DateTime? create_at { get; set; }

    public string? path { get; set; }

    public string? file_name { get; set; }

    public int? HSid { get; set; }

    public int? HSsample { get; set; }

    public byte? Type { get; set; }
}
