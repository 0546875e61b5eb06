/*
 * Declares the asynchronous contract for S3 storage work: paged listing of buckets and objects,
 * uploading files and folders, downloading, viewing, deleting, creating buckets and folders,
 * moving objects and synchronizing. Every member takes an S3Config argument, so the connection
 * settings travel with each call instead of being fixed on the service. The download members
 * return DownloadFileS3Respone, and the rest wrap their result in DefaultResponse.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;

namespace ALSAVAN.Ocr.Api.Services.Interfaces
{
    public interface IS3Service
    {
        Task<DefaultResponse> GetListBucketByPage(FilteredPagination pagination, S3Config s3Config);
        Task<DefaultResponse> GetListObjectsByPage(AWS3Pagination pagination, S3Config s3Config);
        Task<DefaultResponse> UploadFileToS3(IFormFileCollection formFiles, S3Config s3Config);
        Task<DownloadFileS3Respone> DownloadFileFromS3(RequestS3 req, S3Config s3Config);
        Task<DownloadFileS3Respone> DownloadMultiFileFromS3(List<RequestS3> requests, S3Config s3Config);
        Task<DefaultResponse> DeleteFileFromS3(RequestS3 req, S3Config s3Config);
        Task<DefaultResponse> DeleteMultiFileFromS3(List<RequestS3> requests, S3Config s3Config);
        Task<DefaultResponse> ViewFileFromS3(RequestS3 req, S3Config s3Config);
        Task<DefaultResponse> ViewFileFromS3On(RequestS3 req, S3Config s3Config);
        Task<DefaultResponse> CreateBucketToS3(RequestS3 req, S3Config s3Config);
        Task<DefaultResponse> CreateFolderToS3(RequestS3 req, S3Config s3Config);
        Task<DefaultResponse> UploadFolderToS3(IFormFileCollection formFiles, List<string> keys, S3Config s3Config);
        Task<DefaultResponse> SynchronizeDataFromS3(S3Config s3Config);
        /// <summary>
        /// The source and destination are plain object keys, not RequestS3 values.
        /// </summary>
        Task<DefaultResponse> MoveFileInS3Async(string oldKey, string newKey, S3Config s3Config);
        Task<DefaultResponse> ViewFileFromS3ByBucket(RequestS3 req, S3Config s3Config);
        /// <summary>
        /// This is the only member that also receives the caller's claims.
        /// </summary>
        Task<DownloadFileS3Respone> DownloadFileFromS3ByBucket(UserClaims userClaims, RequestS3 req, S3Config s3Config);
    }
}
