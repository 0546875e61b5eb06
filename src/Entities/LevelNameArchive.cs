/*
 * Guid-keyed entity pairing a required Code and HeaderName with an integer Level.
 */
using System;
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class LevelNameArchive : AbstractEntity<Guid>
{
    public string Code { get; set; }
    public string HeaderName { get; set; }
    public int Level { get; set; }
}
