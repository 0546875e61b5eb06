/*
 * Column part of the partial Document entity. It holds the file location and size, three optional
 * JSON strings, OCR and check status enums, and audit fields for two checks, for OCR and for
 * scanning.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class Document : AbstractEntity
    {
        public int? FolderId { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public int? SampleConfigDocumentId { get; set; }
        public decimal? Size { get; set; }
        /// <summary>
        /// The three JSON strings are nullable and have the same names as the columns in
        /// DocumentHistory.
        /// </summary>
        public string? JsonContent { get; set; }
        public string? JsonGeneralData { get; set; }
        public string? JsonOlData { get; set; }
        public ApiEnums.StatusOcr? OcrStatus { get; set; }
        public int? NumberPage { get; set; }
        public ApiEnums.StatusCheck? CheckStatus { get; set; }
        public decimal? OcrPercentage { get; set; }
        public long? ConfigParamId { get; set; }
        public ApiEnums.TypeDocument? Type { get; set; }
        /// <summary>
        /// Both check flags are nullable but start as false rather than null.
        /// </summary>
        public bool? IsCheckFirst { get; set; } = false;

        public bool? IsCheckSecond { get; set; } = false;

        /// <summary>
        /// Each check number has its own user id, string and date, matching the flag above it.
        /// </summary>
        public long? UserCheck1 { get; set; }

        public long? UserCheck2 { get; set; }

        public string? UserCheckBy1 { get; set; }

        public string? UserCheckBy2 { get; set; }

        public DateTime? DateCheck1 { get; set; }

        public DateTime? DateCheck2 { get; set; }
        public int? OrderNumber { get; set; }
        /// <summary>
        /// UserOcr holds a long user id and UserOcrBy a string, while scanning keeps only a string
        /// and a date.
        /// </summary>
        public long? UserOcr { get; set; }//userId
        public string? UserOcrBy { get; set; }
        public DateTime? OcrAt { get; set; }
        public string? UserScan { get; set; }
        public DateTime? ScanAt { get; set; }
    }
}
