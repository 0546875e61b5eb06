/*
 * Wraps an S3-compatible object store for an HTTP API: listing buckets and objects as pages,
 * uploading, downloading, zipping, previewing, moving and deleting files, and creating buckets and
 * folder markers. Each public method builds its own client from the S3Config it receives: an
 * AmazonS3Client for most calls, and a MinIO client only to sign temporary download links. No
 * state is shared between calls, so methods can be called in any order. Most methods return a
 * DefaultResponse whose meta holds a status code. Inner catches turn store errors into
 * CommonException, and an outer catch-all turns that into a 500 meta. The download methods instead
 * let CommonException reach the caller.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Minio;
using Minio.DataModel.Args;
using System.IO.Compression;
using System.Net;

namespace ALSAVAN.Ocr.Api.Services;

/// <summary>
/// Stateless per call: every method creates and discards its own client. The key and file-name
/// pairs returned by the upload methods are what the download, view and delete methods expect back
/// as RequestS3, with Path as the object key and FileName as the display name.
/// </summary>
public class S3Service : IS3Service
{
    private readonly IConfiguration _configuration;

    public S3Service(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Returns the buckets visible to the given credentials, optionally narrowed and paged in
    /// memory. The store returns the full bucket list in one call, so filtering and paging happen
    /// here after it arrives.
    /// </summary>
    public async Task<DefaultResponse> GetListBucketByPage(FilteredPagination pagination, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            // ForcePathStyle puts the bucket name in the URL path instead of the host name, so an
            // endpoint reached by a plain host or IP and port works. Every AmazonS3Client in this
            // class is built the same way.
            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            var response = await client.ListBucketsAsync();
            var data = response.Buckets;
            if (pagination.search != null)
            {
                // Contains is an ordinal, case-sensitive substring match, so a search for "Scan"
                // does not match a bucket named "scans".
                data = data.Where(x => x.BucketName.Contains(pagination.search)).ToList();
            }

            // The total is taken after the search filter but before paging, so the caller can
            // compute the page count. For example, 25 matches with page_size 10 gives 3 pages.
            def.metadata = data.Count();

            // A page_size of zero or less skips paging and returns every match. For page 2 with
            // page_size 10, the code skips 10 and takes 10, giving items 11 to 20. Page 0 or lower
            // gives a negative Skip, which LINQ treats as zero, so it acts like page 1.
            if (pagination.page_size > 0)
            {
                // The slice is the same whether order_by is set or not. No sorting is applied, so
                // items keep the order the store returned them in.
                if (pagination.order_by != null)
                {
                    data = data.Skip((pagination.page - 1) * pagination.page_size).Take(pagination.page_size).ToList();
                }
                else
                {
                    data = data.Skip((pagination.page - 1) * pagination.page_size).Take(pagination.page_size).ToList();
                }
            }
            def.data = data;
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception)
        {
            // Any failure, including bad credentials or an unreachable endpoint, leaves data null
            // and reports a 500 with the shared generic message.
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Presents a flat key space as one level of a folder tree. It lists every key under Path with
    /// no delimiter, maps each key to its immediate child under Path (a folder or a file), removes
    /// repeats, then filters by Keyword and pages in memory. Cost grows with the total number of
    /// keys under Path, not with the number of entries shown.
    /// </summary>
    public async Task<DefaultResponse> GetListObjectsByPage(AWS3Pagination pagination, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);
            var request = new ListObjectsV2Request()
            {
                BucketName = pagination.BucketName
            };
            // A null or whitespace Path lists the whole bucket from the root.
            if (pagination.Path != null && pagination.Path.Trim() != "")
            {
                request.Prefix = pagination.Path;
            }

            var items = new List<AWS3Data>();
            var response = await client.ListObjectsV2Async(request);
            // The store answers at most a thousand keys at a time; the further pages are added.
            var next = response;
            // The same request object is reused with each continuation token, and every later page
            // is appended to the first response's S3Objects. The loop below therefore sees all
            // keys.
            while (next.IsTruncated)
            {
                request.ContinuationToken = next.NextContinuationToken;
                next = await client.ListObjectsV2Async(request);
                response.S3Objects.AddRange(next.S3Objects);
            }

            
            // Worked cases with Path "docs/". Key "docs/a/b.pdf" leaves "a/b.pdf" after the prefix
            // is removed, and becomes folder "a" with Path "docs/a/". Key "docs/c.txt" leaves
            // "c.txt" and becomes file "c.txt" with Extension ".txt". With Path blank, key
            // "x/y.pdf" becomes root folder "x" and key "z.pdf" becomes root file "z.pdf".
            foreach (var s3Object in response.S3Objects)
            {
                if (s3Object.Key.Contains("/"))
                {
                    // Reached only when Path is non-blank and the key contains it. The remainder
                    // after removing Path decides whether the entry is a direct file or a deeper
                    // folder.
                    if (pagination.Path != null && pagination.Path.Trim() != "" && @s3Object.Key.Contains(pagination.Path))
                    {
                        var newName = @s3Object.Key.Replace(pagination.Path, "");

                        if (newName.Contains("/"))
                        {
                            // A folder entry is built from the first object found under it. Its
                            // Size, Tag and LastModified are therefore those of that single
                            // object, not totals for the folder.
                            var AWS = new AWS3Data();
                            AWS.Name = newName.Split("/")[0];
                            AWS.Type = "folder";
                            AWS.Size = s3Object.Size;
                            AWS.Tag = s3Object.ETag;
                            AWS.Path = pagination.Path + newName.Split("/")[0] + @"/";
                            AWS.BucketName = pagination.BucketName;
                            AWS.LastModified = @s3Object.LastModified;
                            items.Add(AWS);
                        }
                        else
                        {
                            var AWS = new AWS3Data();
                            AWS.Name = @s3Object.Key.Split("/").Last();
                            AWS.Type = "file";
                            AWS.Size = s3Object.Size;
                            AWS.Tag = s3Object.ETag;
                            AWS.Path = pagination.Path + @s3Object.Key.Split("/").Last();
                            AWS.Extension = Path.GetExtension(@s3Object.Key);
                            AWS.BucketName = pagination.BucketName;
                            AWS.LastModified = @s3Object.LastModified;
                            items.Add(AWS);
                        }

                    }
                    else
                    {
                        var AWS = new AWS3Data();
                        AWS.Name = @s3Object.Key.Split("/")[0];
                        AWS.Type = "folder";
                        AWS.Size = s3Object.Size;
                        AWS.Tag = s3Object.ETag;
                        AWS.Path = pagination.Path + s3Object.Key.Split("/")[0] + @"/";
                        AWS.BucketName = pagination.BucketName;
                        AWS.LastModified = @s3Object.LastModified;
                        items.Add(AWS);
                    }
                }
                else
                {
                    var AWS = new AWS3Data();
                    AWS.Name = @s3Object.Key;
                    AWS.Type = "file";
                    AWS.Size = s3Object.Size;
                    AWS.Tag = s3Object.ETag;
                    AWS.Path = pagination.Path + @s3Object.Key;
                    AWS.Extension = Path.GetExtension(@s3Object.Key);
                    AWS.BucketName = pagination.BucketName;
                    AWS.LastModified = @s3Object.LastModified;
                    items.Add(AWS);
                }
            }

            // Every key under the same folder produces its own folder entry, so entries are
            // collapsed by Name, keeping the first in listing order. A file and a folder with the
            // same name also collapse to whichever came first.
            items = items.GroupBy(p => p.Name).Select(grp => grp.First()).ToList();

            if (pagination.Keyword != null)
            {
                // The keyword filter runs after the collapse, and like the bucket search it is
                // case-sensitive.
                items = items.Where(x=>x.Name.Contains(pagination.Keyword)).ToList();
            }

            // The total counts distinct entries after the keyword filter but before paging,
            // matching the convention in GetListBucketByPage.
            def.metadata = items.Count();


            if (pagination.page_size > 0)
            {
                if (pagination.order_by != null)
                {
                    items = items.Skip((pagination.page - 1) * pagination.page_size).Take(pagination.page_size).ToList();
                }
                else
                {
                    items = items.Skip((pagination.page - 1) * pagination.page_size).Take(pagination.page_size).ToList();
                }
            }
            def.data = items;
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception)
        {
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Uploads each non-empty posted file to the configured bucket under a time-stamped key, one
    /// file after another. It returns the original name and stored key for every file sent.
    /// </summary>
    public async Task<DefaultResponse> UploadFileToS3(IFormFileCollection formFiles, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);
            // The index walks in step with the foreach, so formFiles[i] is the same file the loop
            // is on. i is incremented even for skipped files to keep the two aligned.
            int i = 0;
            var res = new List<RequestS3>();
            foreach (var file in formFiles)
            {
                var postedFile = formFiles[i];
                // Null or zero-length files are skipped and do not appear in the returned list.
                if (postedFile != null && postedFile.Length > 0)
                {
                    // The key is the base name plus a 17-digit local timestamp down to
                    // milliseconds, followed by the original extension. For example, "scan.pdf"
                    // becomes "scan-", then the digits, then ".pdf". Uniqueness rests only on that
                    // timestamp, and a key that is already in use is overwritten.
                    var path = $"{Path.GetFileNameWithoutExtension(postedFile.FileName)}-{DateTime.Now:yyyyMMddHHmmssfff}{Path.GetExtension(postedFile.FileName)}";

                    try
                    {
                        var _stream = postedFile.OpenReadStream();
                        // The form stream is rewound so the upload starts from the first byte.
                        _stream.Seek(0, SeekOrigin.Begin);
                        // PublicRead sets an S3 canned ACL that lets the object be read without
                        // credentials, if the store honours ACLs.
                        var uploadRequest = new TransferUtilityUploadRequest()
                        {
                            InputStream = _stream,
                            Key = path,
                            BucketName = bucketName,
                            CannedACL = S3CannedACL.PublicRead,
                            ContentType = postedFile.ContentType
                        };
                        // TransferUtility can split large streams into multipart uploads, which a
                        // single PutObject call would not do.
                        var transferUtility = new TransferUtility(client);

                        await transferUtility.UploadAsync(uploadRequest); // This does the upload work
                    }
                    catch (AmazonS3Exception e)
                    {
                        throw new CommonException("Tải dữ liệu không thành công!", 400);
                    }
                    catch (Exception e)
                    {
                        throw new CommonException("Tải dữ liệu không thành công!", 400);
                    }

                    // This pair of original name and stored key is what callers pass back as
                    // RequestS3 to download, view or delete the file.
                    RequestS3 s3 = new RequestS3();
                    s3.FileName = postedFile.FileName;
                    s3.Path = $"{path}";
                    res.Add(s3);
                }

                i++;
            }

            def.data = res;
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Reads one object fully into memory and returns its bytes, with a content type guessed from
    /// the supplied file name. Only AmazonS3Exception is turned into a 400 CommonException. Other
    /// errors, including a bad endpoint while the client is built, reach the caller unchanged.
    /// </summary>
    public async Task<DownloadFileS3Respone> DownloadFileFromS3(RequestS3 req, S3Config s3Config)
    {
        var res = new DownloadFileS3Respone();
        var bucketName = s3Config.BucketName;
        var accessKey = s3Config.AccessKey;
        var secretKey = s3Config.SecretKey;
        var endpoint = s3Config.EndPoint;

        var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

        var client = new AmazonS3Client(accessKey, secretKey, config);
       
        try
        {
            var downloadRequest = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = req.Path
            };

            // The content type comes from the extension of req.FileName, not from the key or the
            // stored object metadata. An unknown or missing extension falls back to the generic
            // binary type.
            var provider = new FileExtensionContentTypeProvider();
            var gen = "application/octet-stream";
            if (provider.TryGetContentType(req.FileName, out var contentType))
            {
                gen = contentType;
            }

            // A missing key or a denied read surfaces here as AmazonS3Exception and ends as the
            // 400 CommonException below.
            using (GetObjectResponse response = await client.GetObjectAsync(downloadRequest))
            {
                using (var memoryStream = new MemoryStream())
                {
                    // The whole object is buffered, so memory use equals object size, and ToArray
                    // makes a second copy of the same length.
                    await response.ResponseStream.CopyToAsync(memoryStream);

                    var bytes = memoryStream.ToArray();
                    res.Bytes = bytes;
                    res.FileName = req.FileName;
                    res.ContentType = gen;
                }
            }
        }
        catch (AmazonS3Exception e)
        {
            throw new CommonException("Tải xuống dữ liệu không thành công!", 400);
        }
        return res;
    }

    /// <summary>
    /// Follows the same steps as DownloadFileFromS3. The bucket comes from s3Config and the key
    /// from req.Path.
    /// </summary>
    public async Task<DownloadFileS3Respone> DownloadFileFromS3ByBucket(UserClaims userClaims, RequestS3 req, S3Config s3Config)
    {
        var res = new DownloadFileS3Respone();
        var bucketName = s3Config.BucketName;
        var accessKey = s3Config.AccessKey;
        var secretKey = s3Config.SecretKey;
        var endpoint = s3Config.EndPoint;

        var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

        var client = new AmazonS3Client(accessKey, secretKey, config);

        try
        {
            var downloadRequest = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = req.Path
            };

            var provider = new FileExtensionContentTypeProvider();
            var gen = "application/octet-stream";
            if (provider.TryGetContentType(req.FileName, out var contentType))
            {
                gen = contentType;
            }

            using (GetObjectResponse response = await client.GetObjectAsync(downloadRequest))
            {
                using (var memoryStream = new MemoryStream())
                {
                    await response.ResponseStream.CopyToAsync(memoryStream);

                    var bytes = memoryStream.ToArray();
                    res.Bytes = bytes;
                    res.FileName = req.FileName;
                    res.ContentType = gen;
                }
            }
        }
        catch (AmazonS3Exception e)
        {
            throw new CommonException("Tải xuống dữ liệu không thành công!", 400);
        }
        return res;
    }

    /// <summary>
    /// Downloads each requested object in sequence and streams it into one in-memory zip. The zip
    /// is returned as a single file. An empty request list produces a valid empty archive.
    /// </summary>
    public async Task<DownloadFileS3Respone> DownloadMultiFileFromS3(List<RequestS3> requests, S3Config s3Config)
    {
        var res = new DownloadFileS3Respone();
        var bucketName = s3Config.BucketName;
        var accessKey = s3Config.AccessKey;
        var secretKey = s3Config.SecretKey;
        var endpoint = s3Config.EndPoint;

        var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

        var client = new AmazonS3Client(accessKey, secretKey, config);

        try
        {
            using (var outStream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive, which writes the zip's central
                // directory, does not also close outStream. The bytes are read only after this
                // block ends, because before that the archive is incomplete.
                using (ZipArchive archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                {
                    foreach (var item in requests)
                    {
                        var downloadRequest = new GetObjectRequest
                        {
                            BucketName = bucketName,
                            Key = item.Path
                        };

                        // Download the file from S3
                        using (GetObjectResponse response = await client.GetObjectAsync(downloadRequest))
                        {
                            using (Stream responseStream = response.ResponseStream)
                            {
                                // The entry name is the file-name part of item.FileName. Two
                                // requests with the same name produce two entries with that same
                                // name in one archive.
                                var fileInArchive = archive.CreateEntry(Path.GetFileName(item.FileName), CompressionLevel.Optimal);

                                using (Stream entryStream = fileInArchive.Open())
                                {
                                    // Each object is copied straight into its compressed entry, so
                                    // no per-file buffer is kept. The first failed download aborts
                                    // the whole archive.
                                    await responseStream.CopyToAsync(entryStream);
                                }
                            }
                        }
                    }
                }
                outStream.Position = 0;
                res.Bytes = outStream.ToArray();
                // The download name uses the same 17-digit local timestamp pattern as the upload
                // keys.
                res.FileName = $"data-{DateTime.Now:yyyyMMddHHmmssfff}.zip";
                res.ContentType = "application/zip";
            }
        }
        catch (AmazonS3Exception e)
        {
            throw new CommonException("Tải xuống dữ liệu không thành công!", 400);
        }
        return res;
    }

    /// <summary>
    /// Deletes one object by key. S3 treats deleting an absent key as success, so a 200 here does
    /// not show that the object existed.
    /// </summary>
    public async Task<DefaultResponse> DeleteFileFromS3(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                var deleteObjectRequest = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = req.Path
                };

                // Failures here become a 400 CommonException, which the outer catch reports as a
                // 500 with the generic message.
                DeleteObjectResponse response = await client.DeleteObjectAsync(deleteObjectRequest);
            }
            catch (AmazonS3Exception e)
            {
                throw new CommonException("Xóa dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Xóa dữ liệu không thành công!", 400);
            }
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Issues one delete request per item, in order.
    /// </summary>
    public async Task<DefaultResponse> DeleteMultiFileFromS3(List<RequestS3> requests, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                // The first failing delete stops the loop. Objects deleted before it stay deleted,
                // and the whole call reports 500.
                foreach (var item in requests)
                {
                    var deleteObjectRequest = new DeleteObjectRequest
                    {
                        BucketName = bucketName,
                        Key = item.Path
                    };

                    DeleteObjectResponse response = await client.DeleteObjectAsync(deleteObjectRequest);
                }
            }
            catch (AmazonS3Exception e)
            {
                throw new CommonException("Xóa dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Xóa dữ liệu không thành công!", 400);
            }
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Returns a file's content as a base64 string for in-page preview. Word files are first
    /// converted to PDF so that a viewer only has to handle PDF.
    /// </summary>
    public async Task<DefaultResponse> ViewFileFromS3V1(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                var downloadRequest = new GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = req.Path
                };

                using (GetObjectResponse response = await client.GetObjectAsync(downloadRequest))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        await response.ResponseStream.CopyToAsync(memoryStream);
                        // An empty object is treated as not found. The catch below replaces that
                        // CommonException with the generic load-failure text, so meta ends up
                        // carrying that text instead.
                        if (memoryStream.Length == 0)
                        {
                            throw new CommonException("Không thể tìm thấy File từ S3.");
                        }

                        // The extension test compares exact strings, so only lowercase ".doc" and
                        // ".docx" are converted. Everything else, including ".DOCX", is returned
                        // as stored.
                        string fileExtension = Path.GetExtension(req.FileName);
                        string base64File = "";
                        if (fileExtension == ".doc" || fileExtension == ".docx")
                        {
                            // CopyToAsync left the position at the end, and LoadDocument reads
                            // from the current position, so without this reset the document would
                            // load from an empty read.
                            memoryStream.Position = 0;  // Đặt vị trí của stream tới đầu
                            using (MemoryStream ms = new MemoryStream())
                            {
                                DevExpress.XtraPrinting.PdfExportOptions options = new DevExpress.XtraPrinting.PdfExportOptions();
                                options.DocumentOptions.Author = "Jane Doe";
                                // Compression is turned off and images are kept at the highest
                                // JPEG quality, which favours fidelity over PDF size.
                                options.Compressed = false;
                                options.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Highest;
                                using (DevExpress.XtraRichEdit.RichEditDocumentServer wordProcessor = new DevExpress.XtraRichEdit.RichEditDocumentServer())
                                {
                                    if (fileExtension == ".docx")
                                    {
                                        // The loader format follows the extension: OpenXml for
                                        // ".docx", the legacy binary format for ".doc".
                                        wordProcessor.LoadDocument(memoryStream, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                                    }
                                    else if (fileExtension == ".doc")
                                    {
                                        wordProcessor.LoadDocument(memoryStream, DevExpress.XtraRichEdit.DocumentFormat.Doc);
                                    }
                                    wordProcessor.ExportToPdf(ms, options);
                                    // Kiểm tra kích thước của stream đầu ra
                                    if (ms.Length == 0)
                                    {
                                        // An empty PDF is treated as a conversion failure. Like
                                        // every error in this try, it is rewrapped as a 400 and
                                        // then reported as a 500 by the outer catch.
                                        throw new CommonException("Lỗi khi chuyển đổi sang PDF.", 403);
                                    }
                                    byte[] pdfBytes = ms.ToArray();
                                    base64File = Convert.ToBase64String(pdfBytes);
                                }
                            }
                        }
                        else
                        {
                            byte[] fileBytes = memoryStream.ToArray();
                            base64File = Convert.ToBase64String(fileBytes);
                        }
                        def.data = base64File;
                    }
                }
            }
            catch (AmazonS3Exception ex)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            // Unlike the listing and upload methods, the 500 meta here carries the exception
            // message. That message is the CommonException text set by the inner catches.
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Returns a presigned GET URL for the object instead of its content, so the client fetches the
    /// file directly from the store. The link is signed for 180 seconds.
    /// </summary>
    public async Task<DefaultResponse> ViewFileFromS3(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;
            try
            {
                // The MinIO client wants a host and port rather than a URL. An https endpoint
                // without an explicit port gives port 443 and turns SSL on, while an http endpoint
                // with port 9000 gives port 9000 with SSL off. An endpoint string that is not an
                // absolute URI throws here and ends as a 500.
                Uri uri = new Uri(endpoint);
                string host = uri.Host;
                int port = uri.Port;
                var minio = new MinioClient()
                                .WithEndpoint(host, port)
                                .WithSSL(uri.Scheme == Uri.UriSchemeHttps)
                                .WithCredentials(accessKey, secretKey)
                                .Build();
                var expiryInSeconds = 180; // 3 minutes
                try
                {
                    var presignedGetObjectArgs = new PresignedGetObjectArgs()
                                    .WithBucket(bucketName)
                                    .WithObject(req.Path)
                                    .WithExpiry(expiryInSeconds);
                    // Signing does not check that the key exists. A missing object shows up only
                    // when the URL is fetched.
                    var url = await minio.PresignedGetObjectAsync(presignedGetObjectArgs);

                    def.data = url;
                    // Success is set here and again after the try block. Any error in between is
                    // rethrown as CommonException, and the outer catch turns it into a 500 with
                    // that message.
                    def.meta = new Meta(200, "Thành công!");
                }
                catch (Exception e)
                {
                    throw new CommonException("Tải dữ liệu không thành công!", 400);
                }
            }
            catch (AmazonS3Exception ex)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Same presigned-URL flow as ViewFileFromS3, with the bucket taken from s3Config.
    /// </summary>
    public async Task<DefaultResponse> ViewFileFromS3ByBucket(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;
            try
            {
                Uri uri = new Uri(endpoint);
                string host = uri.Host;
                int port = uri.Port;
                var minio = new MinioClient()
                                .WithEndpoint(host, port)
                                .WithSSL(uri.Scheme == Uri.UriSchemeHttps)
                                .WithCredentials(accessKey, secretKey)
                                .Build();
                var expiryInSeconds = 180; // 3 minutes
                try
                {
                    var presignedGetObjectArgs = new PresignedGetObjectArgs()
                                    .WithBucket(bucketName)
                                    .WithObject(req.Path)
                                    .WithExpiry(expiryInSeconds);
                    var url = await minio.PresignedGetObjectAsync(presignedGetObjectArgs);

                    def.data = url;
                    def.meta = new Meta(200, "Thành công!");
                }
                catch (Exception e)
                {
                    throw new CommonException("Tải dữ liệu không thành công!", 400);
                }
            }
            catch (AmazonS3Exception ex)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Same fetch and Word-to-PDF conversion as ViewFileFromS3V1, but data holds the raw bytes
    /// instead of a base64 string. The serializer of the response decides how those bytes reach the
    /// client.
    /// </summary>
    public async Task<DefaultResponse> ViewFileFromS3On(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                var downloadRequest = new GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = req.Path
                };

                using (GetObjectResponse response = await client.GetObjectAsync(downloadRequest))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        await response.ResponseStream.CopyToAsync(memoryStream);
                        // An empty object is treated as not found, and as in the other preview
                        // methods the generic load-failure text replaces this message.
                        if (memoryStream.Length == 0)
                        {
                            throw new CommonException("Không thể tìm thấy File từ S3.");
                        }
                        string fileExtension = Path.GetExtension(req.FileName);
                        byte[] fileBytes;
                        if (fileExtension == ".doc" || fileExtension == ".docx")
                        {
                            memoryStream.Position = 0; // Đặt vị trí của stream tới đầu
                            using (MemoryStream ms = new MemoryStream())
                            {
                                DevExpress.XtraPrinting.PdfExportOptions options = new DevExpress.XtraPrinting.PdfExportOptions();
                                options.DocumentOptions.Author = "Jane Doe";
                                options.Compressed = false;
                                options.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Highest;

                                using (DevExpress.XtraRichEdit.RichEditDocumentServer wordProcessor = new DevExpress.XtraRichEdit.RichEditDocumentServer())
                                {
                                    if (fileExtension == ".docx")
                                    {
                                        wordProcessor.LoadDocument(memoryStream, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                                    }
                                    else if (fileExtension == ".doc")
                                    {
                                        wordProcessor.LoadDocument(memoryStream, DevExpress.XtraRichEdit.DocumentFormat.Doc);
                                    }
                                    // The conversion uses the same options and error handling as
                                    // ViewFileFromS3V1.
                                    wordProcessor.ExportToPdf(ms, options);
                                    // Kiểm tra kích thước của stream đầu ra
                                    if (ms.Length == 0)
                                    {
                                        throw new CommonException("Lỗi khi chuyển đổi sang PDF.", 403);
                                    }
                                    fileBytes = ms.ToArray();
                                }
                            }
                        }
                        else
                        {
                            fileBytes = memoryStream.ToArray();
                        }
                        def.data = fileBytes;
                    }
                }
            }
            catch (AmazonS3Exception ex)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Tải dữ liệu không thành công!", 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Creates a bucket named by req.BucketName, not by s3Config, in the region the client is
    /// configured for. Store errors, such as a name already taken or an invalid name, are reported
    /// as 500 with the store's message appended.
    /// </summary>
    public async Task<DefaultResponse> CreateBucketToS3(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;


            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                PutBucketRequest request = new PutBucketRequest()
                {
                    BucketName = req.BucketName,
                    UseClientRegion = true
                };

                var response = await client.PutBucketAsync(request);
            }
            catch (AmazonS3Exception e)
            {
                throw new CommonException("Có lỗi xảy ra: " + e.Message, 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Có lỗi xảy ra: " + e.Message, 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Makes a folder visible in listings by writing an empty object whose key ends in a slash. For
    /// example, req.Path "reports" gives key "reports/". A Path that already ends in "/" gives
    /// "reports//".
    /// </summary>
    public async Task<DefaultResponse> CreateFolderToS3(RequestS3 req, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;


            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            try
            {
                var request = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = req.Path + "/",     //S3 Folder FullPath with an Extra "/" at the end of the Key name.
                    ContentBody = string.Empty          //Adding it as an empty string to the Request Body.
                };
                // The empty marker object appears as a folder in GetListObjectsByPage and is
                // skipped by the recursive key collection because its key ends in "/".
                await client.PutObjectAsync(request);
            }
            catch (AmazonS3Exception e)
            {
                throw new CommonException("Có lỗi xảy ra: " + e.Message, 400);
            }
            catch (Exception e)
            {
                throw new CommonException("Có lỗi xảy ra: " + e.Message, 400);
            }

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, e.Message);
        }
        return def;
    }

    /// <summary>
    /// Uploads files together with their relative paths so a folder structure is rebuilt under the
    /// bucket. keys[i] is the intended key for formFiles[i], paired by position. A keys list
    /// shorter than the files throws and ends as a 500.
    /// </summary>
    public async Task<DefaultResponse> UploadFolderToS3(IFormFileCollection formFiles, List<string> keys, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);
            int i = 0;
            var res = new List<RequestS3>();
            foreach (var file in formFiles)
            {
                var postedFile = formFiles[i];
                var path = keys[i];
                // Only the file-name part inside the key is time-stamped. For example,
                // "a/b/scan.pdf" becomes "a/b/scan-" followed by the 17 timestamp digits and
                // ".pdf", so the folder part is kept.
                path = path.Replace(postedFile.FileName, $"{Path.GetFileNameWithoutExtension(postedFile.FileName)}-{DateTime.Now:yyyyMMddHHmmssfff}{Path.GetExtension(postedFile.FileName)}");
                // As in UploadFileToS3, empty files are skipped and left out of the result.
                if (postedFile!=null && postedFile.Length > 0)
                {
                    try
                    {
                        var _stream = postedFile.OpenReadStream();
                        _stream.Seek(0, SeekOrigin.Begin);
                        var uploadRequest = new TransferUtilityUploadRequest()
                        {
                            InputStream = _stream,
                            Key = path,
                            BucketName = bucketName,
                            CannedACL = S3CannedACL.PublicRead,
                            ContentType = postedFile.ContentType
                        };
                        var transferUtility = new TransferUtility(client);
                        await transferUtility.UploadAsync(uploadRequest);
                    }
                    catch (AmazonS3Exception)
                    {
                        throw new CommonException("Tải dữ liệu không thành công!", 400);
                    }
                    catch (Exception e)
                    {
                        throw new CommonException("Tải dữ liệu không thành công!", 400);
                    }

                    // Returns the original name with the final key, so the folder part is included
                    // in Path.
                    RequestS3 s3 = new RequestS3();
                    s3.FileName = postedFile.FileName;
                    s3.Path = $"{path}";
                    res.Add(s3);
                }
                i++;
            }

            def.data = res;
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception e)
        {
            def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return def;
    }

    /// <summary>
    /// Collects every file key in the bucket by walking its folder structure, then returns the keys
    /// as a flat list. Nothing here catches errors, so any store failure reaches the caller, and
    /// meta is never set on success.
    /// </summary>
    public async Task<DefaultResponse> SynchronizeDataFromS3(S3Config s3Config)
    {
        var def = new DefaultResponse();
        var bucketName = s3Config.BucketName;
        var accessKey = s3Config.AccessKey;
        var secretKey = s3Config.SecretKey;
        var endpoint = s3Config.EndPoint;

        var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };
        var client = new AmazonS3Client(accessKey, secretKey, config);

        var allPrefixes = new List<string>();
        await GetCommonPrefixesRecursive(client, bucketName, "", allPrefixes);
        def.data = allPrefixes;
        return def;
    }

    /// <summary>
    /// Lists one folder level using "/" as the delimiter. Direct files come back as objects and
    /// subfolders as CommonPrefixes. Each subfolder is recursed into before the next page of the
    /// current level is fetched. All levels append to the same list. For keys "a.txt", "x/b.txt"
    /// and "x/y/c.txt", the result is [a.txt, x/b.txt, x/y/c.txt].
    /// </summary>
    private async Task GetCommonPrefixesRecursive(AmazonS3Client client, string bucketName, string prefix, List<string> collectedFileKeys)
    {
        // Khởi tạo yêu cầu danh sách các đối tượng với prefix và delimiter
        var request = new ListObjectsV2Request
        {
            BucketName = bucketName,
            Prefix = prefix,
            Delimiter = "/"
        };

        // Each recursion level has its own request and response, so continuation tokens of
        // different folders never mix.
        ListObjectsV2Response response;

        // Lặp để lấy tất cả các đối tượng S3 (xử lý phân trang)
        do
        {
            // One list call returns one page of the current level only. The loop repeats while the
            // store reports more pages.
            response = await client.ListObjectsV2Async(request);

            // 1. Thu thập tất cả các đường dẫn file hiện tại
            foreach (var s3Object in response.S3Objects)
            {
                // s3Object.Key sẽ là tên đầy đủ của file, ví dụ: "CD/DTBK/TL/tep1"
                // Bỏ qua các "thư mục giả" nếu có (thường kết thúc bằng "/")
                if (!s3Object.Key.EndsWith("/"))
                {
                    // Full keys are collected, not names relative to the prefix, so each entry can
                    // be used directly as an object key.
                    collectedFileKeys.Add(s3Object.Key);
                }
            }

            // 2. Duyệt qua các thư mục con của "thư mục" hiện tại
            foreach (var commonPrefix in response.CommonPrefixes)
            {
                // Đệ quy vào mỗi thư mục con
                await GetCommonPrefixesRecursive(client, bucketName, commonPrefix, collectedFileKeys);
            }

            // Cập nhật ContinuationToken để lấy trang tiếp theo, nếu có
            request.ContinuationToken = response.IsTruncated ? response.NextContinuationToken : null;

        } while (response.IsTruncated);
    }

    /// <summary>
    /// Renames an object inside the configured bucket by copying it and then deleting the original.
    /// The two steps are not atomic.
    /// </summary>
    public async Task<DefaultResponse> MoveFileInS3Async(string oldKey, string newKey, S3Config s3Config)
    {
        var def = new DefaultResponse();
        try
        {
            var bucketName = s3Config.BucketName;
            var accessKey = s3Config.AccessKey;
            var secretKey = s3Config.SecretKey;
            var endpoint = s3Config.EndPoint;

            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };

            var client = new AmazonS3Client(accessKey, secretKey, config);

            // "Copy" then "Delete"
            // Bước 1: Sao chép đối tượng sang khóa mới
            var copyRequest = new CopyObjectRequest
            {
                SourceBucket = bucketName,
                SourceKey = oldKey,
                DestinationBucket = bucketName,
                DestinationKey = newKey
            };
            // If the copy fails, the delete is never attempted and the original is untouched.
            await client.CopyObjectAsync(copyRequest);

            // Bước 2: Xóa đối tượng cũ
            var deleteRequest = new DeleteObjectRequest
            {
                BucketName = bucketName,
                Key = oldKey
            };
            // If this delete fails after a successful copy, the object exists under both keys, yet
            // the call still reports 500 with data false.
            await client.DeleteObjectAsync(deleteRequest);

            def.meta = new Meta(200, "Thành công!");
            // Success is reported only after both calls complete. data carries a boolean so
            // callers can branch without parsing meta.
            def.data = true;
        }
        catch (Exception ex)
        {
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            def.data = false;
        }
        return def;
    }
}
