/*
 * Declares the document contract: paged and single reads, saving, uploads, deletion and moves,
 * several Identification variants, handlers for ResponseApi results, Excel exports, Elasticsearch
 * search, statistics and document logs. Most members take the caller's UserClaims and return a
 * DefaultResponse. The exports return a MemoryStream or a byte array, and DownloadMultiFile
 * returns a DownloadFileS3Respone. GetDocumentById, GetDocumentArc, GetHistory, CallOcrService and
 * the members ending in Ad take no claims.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IDocumentService
    {
        Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPaginationWithDate paging, int id);
        Task<DefaultResponse> GetDocumentById(int id);
        Task<DefaultResponse> GetDocumentArc(int id, int idt);
        Task<DefaultResponse> Save(UserClaims userClaims, DocumentRequest entity);
        Task<DefaultResponse> SaveArc(UserClaims userClaims, DocumentRequest entity);
        Task<DefaultResponse> UploadDocument(UserClaims userClaims, IFormFileCollection formFiles, UploadDocumentRequest request);
        Task<DefaultResponse> UploadDocumentSoHoa(UserClaims userClaims, IFormFileCollection formFiles, int id);
        Task<DefaultResponse> UploadArchiveDocument(UserClaims userClaims, IFormFileCollection formFiles, int id);
        Task<DefaultResponse> DeleteData(UserClaims user, int id);
        Task<DefaultResponse> DeleteMultipleData(UserClaims user, List<Document> documents);
        Task<DefaultResponse> MoveData(UserClaims user, List<Document> documents, int id);
        /// <summary>
        /// The Identification members differ in scope. IdentificationAllData takes one int id, and
        /// IdentificationAllDataV2 takes a list of ids plus idt. IdentificationFolderData takes idf
        /// and idt, IdentificationFoldersData takes a list of ids, and IdentificationData takes
        /// explicit Document objects.
        /// </summary>
        Task<DefaultResponse> IdentificationAllData(UserClaims user, int id, int type, int typeF);
        Task<DefaultResponse> IdentificationAllDataV2(UserClaims user, List<int> ids, int type, int typeF, int idt);
        Task<DefaultResponse> IdentificationFolderData(UserClaims user, int idf, int idt, int type);
        Task<DefaultResponse> IdentificationFoldersData(UserClaims userClaims, List<int> ids, int idt , int type);
        Task<DefaultResponse> IdentificationData(UserClaims user, List<Document> documents, int id, int type);
        /// <summary>
        /// HanndleApiOcr and HanndleApiOcrCl take a ResponseApi with an int id and carry no caller
        /// claims.
        /// </summary>
        Task<DefaultResponse> HanndleApiOcr(ResponseApi req, int id);
        Task<DefaultResponse> HanndleApiOcrCl(ResponseApi req, int id);
        Task<DefaultResponse> GetHeader(UserClaims user,int SampleConfigDocumentId);
        Task<DefaultResponse> GetValue(UserClaims user, CheckDocumentRequest request, byte type);
        Task<DefaultResponse> ChangeDocument(UserClaims userClaims, int id, IFormFile file);
        Task<DefaultResponse> GetTableOfContents(UserClaims userClaims, int folderId);
        Task<DefaultResponse> GetDataByElasticsearch(UserClaims userClaims, SearchQuery Query);
        /// <summary>
        /// DocumentRenderingExcel2 takes a DocsRenderingExportRequest2 and no UserClaims, while
        /// DocumentRenderingExcel needs both. Both return a MemoryStream.
        /// </summary>
        Task<MemoryStream> DocumentRenderingExcel(UserClaims userClaims, DocsRenderingExportRequest request);
        Task<MemoryStream> DocumentRenderingExcel2(DocsRenderingExportRequest2 request);
        Task<MemoryStream> ExportExcelCheckDocs(DynamicTableResponse request, int id, int idt);
        Task<MemoryStream> ExportExcelCheckDocsAll(UserClaims userClaims, int id, int idt);
        Task<MemoryStream> ExportExcelCheckDocsAllV2(UserClaims userClaims);
        Task<DefaultResponse> GetHistory(int id);
        Task<DefaultResponse> TestSendNoti();
        Task<DefaultResponse> ReplaceDocument(UserClaims userClaims, ReplaceDocumentModel replaceDocumentModel);
        Task<DownloadFileS3Respone> DownloadMultiFile(UserClaims userClaims, List<Document> documents);
        Task<DefaultResponse> CropImageAndSendToOcr(UserClaims userClaims, CropImageRequest cropRequest);
        Task<DefaultResponse> GetDocumentStatistics(UserClaims userClaims);
        Task<DefaultResponse> GetStorageStatistics(UserClaims userClaims);
        Task<DefaultResponse> GetDocumentRecognitionMonthlyStats(UserClaims userClaims, int year);
        Task<DefaultResponse> GetStorageUsageMonthlyStats(UserClaims userClaims, int year);
        /// <summary>
        /// The Ad variants take no UserClaims. GetStorageStatisticsAd accepts nullable start and
        /// end dates, so either bound may be left null.
        /// </summary>
        Task<DefaultResponse> GetStorageStatisticsAd(DateTime? dateStart, DateTime? dateEnd);
        Task<DefaultResponse> GetDocumentRecognitionMonthlyStatsAd(int year);
        Task<DefaultResponse> GetStorageUsageMonthlyStatsAd(int year);
        Task<DefaultResponse> CallOcrService(OcrCCCDRequest ocrRequest);
        Task<DefaultResponse> GetListDocumentLog(UserClaims userClaims, FilteredPaginationWithDate paging);
        /// <summary>
        /// ExportDocumentLog takes the same FilteredPaginationWithDate as GetListDocumentLog but
        /// returns raw bytes.
        /// </summary>
        Task<byte[]> ExportDocumentLog(UserClaims userClaims, FilteredPaginationWithDate paging);
    }
}
