/*
 * Provides helper steps of the document service: building the general-data JSON for an archive
 * folder, classifying scanned files by name suffix, forwarding images to external OCR HTTP
 * services, resolving a user's S3 storage settings from claims, and counting completed OCR records
 * per month. The methods share the injected _logger, _configuration and repositories, and keep no
 * state between calls. Both OCR calls post JSON and hand the raw response body back inside a
 * DefaultResponse. The public OCR and statistics methods turn exceptions into a 500 meta, while
 * GetS3Config raises CommonException for its callers to handle.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.Extensions.Logging;
using MassTransit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Returns a compact JSON array of GeneralData for a folder. When jsonContent holds a
        /// non-empty list, every entry is kept and only SoTrang and SoTaiLieu are refreshed from
        /// numberPage and numberFile. When jsonContent is empty or deserializes to null or an empty
        /// list, eight default entries are built, most of them parsed from folderName.
        /// </summary>
        private string GenarateJsonGeneralDataArc(string folderName, long numberPage, int numberFile, string jsonContent)
        {
            var generalDataList = new List<GeneralData>();

            // Nếu có jsonContent, thì xử lý để lấy giá trị cũ; nếu không thì tạo mới danh sách mặc định
            if (!string.IsNullOrEmpty(jsonContent))
                generalDataList = JsonConvert.DeserializeObject<List<GeneralData>>(jsonContent);

            // Nếu vẫn null (do lỗi Deserialize), khởi tạo danh sách rỗng
            if (generalDataList == null || generalDataList.Count == 0)
                generalDataList = new List<GeneralData>();

            // Nếu danh sách rỗng thì thực hiện phần tạo các đối tượng mẫu ứng với các yêu cầu (và đã được cập nhật các giá trị động)
            if (generalDataList.Count == 0)
            {
                // MaHS keeps the whole folder name. If folderName is null it stays null, because
                // the parsing below fails before it can change anything.
                var sh = new GeneralData
                {
                    Code = "MaHS",
                    Value = folderName,
                    Name = "Mã hồ sơ",
                    Required = true
                };
                var ktsh = new GeneralData
                {
                    Code = "KyhieuHS",
                    Value = "",
                    Name = "Số và ký hiệu hồ sơ",
                    Required = true
                };
                var macq = new GeneralData
                {
                    Code = "MaCQ",
                    Value = "",
                    Name = "Mã cơ quan",
                    Required = true
                };

                var phongso = new GeneralData
                {
                    Code = "PhongSo",
                    Value = "",
                    Name = "Phông số",
                    Required = true
                };

                var mucluc = new GeneralData
                {
                    Code = "MucLucSo",
                    Value = "",
                    Name = "Mục lục số",
                    Required = true
                };

                var dvbq = new GeneralData
                {
                    Code = "DvBaoQuan",
                    Value = "",
                    Name = "Đơn vị bảo quản số",
                    Required = true
                };
                try
                {
                    // IndexOf finds the first dash. For "A-B-C-D" this gives KyhieuHS "B-C-D",
                    // MaCQ "A", PhongSo "B", MucLucSo "C" and DvBaoQuan "D". With no dash the
                    // index is -1, so KyhieuHS becomes the whole name and Substring(0, -1) throws,
                    // leaving the other four fields as "".
                    var lastDashIndex = folderName.IndexOf('-');
                    ktsh.Value = folderName.Substring(lastDashIndex + 1);
                    macq.Value = folderName.Substring(0, lastDashIndex);
                    // Segments after the fourth dash are ignored. A missing segment leaves its
                    // field as "", so "A-B" fills only PhongSo.
                    var kyhieu = !string.IsNullOrEmpty(folderName) ? folderName.Split('-') : new string[] { };
                    phongso.Value = kyhieu.Length > 1 ? kyhieu[1] : "";
                    mucluc.Value = kyhieu.Length > 2 ? kyhieu[2] : "";
                    dvbq.Value = kyhieu.Length > 3 ? kyhieu[3] : "";
                }
                catch (Exception ex)
                {
                    // Parsing errors are only logged, so the list is still built with whatever
                    // values were set before the exception.
                    _logger.LogError("Error parsing folder name: {0}", ex.Message);
                }
                var sotrang = new GeneralData
                {
                    Code = "SoTrang",
                    Value = numberPage.ToString() ?? "",
                    Name = "Tổng số trang trong hồ sơ",
                    Required = true
                };
                var sotaiLieu = new GeneralData
                {
                    Code = "SoTaiLieu",
                    Value = numberFile.ToString() ?? "",
                    Name = "Tổng số tài liệu trong hồ sơ",
                    Required = true
                };

                // The order of these Add calls is the order of the entries in the serialized JSON
                // array.
                generalDataList.Add(sh);
                generalDataList.Add(ktsh);
                generalDataList.Add(macq);
                generalDataList.Add(phongso);
                generalDataList.Add(mucluc);
                generalDataList.Add(dvbq);
                generalDataList.Add(sotrang);
                generalDataList.Add(sotaiLieu);
            }
            else
            {
                // In an existing list, any entry whose code is not SoTrang or SoTaiLieu passes
                // through unchanged, including user-edited values.
                foreach (var item in generalDataList)
                {
                    if (item.Code == "SoTrang")
                        item.Value = numberPage.ToString();
                    if (item.Code == "SoTaiLieu")
                        item.Value = numberFile.ToString();
                }
            }

            var jsonContentGeneralData = System.Text.Json.JsonSerializer.Serialize(
                generalDataList,
                new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });

            return jsonContentGeneralData;
        }
        /// <summary>
        /// Classifies a file by the end of its name without the extension, ignoring case. For
        /// example, "HS01_bia.PDF" gives BIA and "HS01_MLTL.jpg" gives MUCLUC. Null, empty or
        /// unmatched names give NONE.
        /// </summary>
        public ApiEnums.TypeDocument GetDocumentType(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return ApiEnums.TypeDocument.NONE;

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            if (baseName.EndsWith("Bia", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.BIA;
            if (baseName.EndsWith("MLTL", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.MUCLUC;
            if (baseName.EndsWith("CTKT", StringComparison.OrdinalIgnoreCase))
                return ApiEnums.TypeDocument.MENHLET;
            return ApiEnums.TypeDocument.NONE;
        }
        /// <summary>
        /// Wraps the request image in a CropOcrModel and posts it through SendCropOcrRequest. On
        /// success, the raw OCR body is returned as a string in data.response. The action is
        /// recorded with LogAction using the resulting error code, or 500 when anything throws.
        /// </summary>
        public async Task<DefaultResponse> CropImageAndSendToOcr(UserClaims userClaims, CropImageRequest cropRequest)
        {
            DefaultResponse def = new();
            try
            {
                _logger.LogInformation("Bắt đầu gửi ảnh OCR");

                var cropOcrModel = new CropOcrModel
                {
                    image = cropRequest.image,
                };

                var ocrResponse = await SendCropOcrRequest(cropOcrModel);
                // A non-success status does not throw. Its body is copied into the 500 message,
                // and no data is set.
                if (ocrResponse.IsSuccessStatusCode)
                {
                    var result = await ocrResponse.Content.ReadAsStringAsync();
                    _logger.LogInformation("OCR service response: " + result);

                    def.meta = new(200, "Gửi ảnh OCR thành công!");
                    def.data = new
                    {
                        status = "success",
                        response = result
                    };


                }
                else
                {
                    var errorResult = await ocrResponse.Content.ReadAsStringAsync();
                    _logger.LogError("OCR service error: " + errorResult);
                    def.meta = new(500, "OCR service trả về lỗi: " + errorResult);
                }


                // LogAction runs for both the success branch and the error-status branch.
                // Exceptions skip it here and reach the separate LogAction call in the catch.
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Gửi ảnh OCR", ApiEnums.Action.VIEW, def.meta.error_code);
            }
            catch (Exception ex)
            {
                _logger.LogError("Lỗi khi gửi ảnh OCR: " + ex.Message);
                def.meta = new(500, "Có lỗi xảy ra: " + ex.Message);

                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Gửi ảnh OCR", ApiEnums.Action.VIEW, 500);
            }

            return def;
        }
        /// <summary>
        /// Serializes the whole OcrCCCDRequest to JSON and posts it to AppSettings:UrlOcrCCCD with
        /// a five-minute timeout. Unlike the crop OCR path, this records no LogAction.
        /// </summary>
        public async Task<DefaultResponse> CallOcrService(OcrCCCDRequest ocrRequest)
        {
            DefaultResponse def = new();
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                var content = new StringContent(JsonConvert.SerializeObject(ocrRequest), Encoding.UTF8, "application/json");
                var ocrResponse = await client.PostAsync(_configuration["AppSettings:UrlOcrCCCD"], content);
                // The body is read before the status check, so it can be returned on success or
                // echoed in the 500 message on failure.
                var result = await ocrResponse.Content.ReadAsStringAsync();
                if (ocrResponse.IsSuccessStatusCode)
                {
                    def.meta = new(200, "Nhận dạng CCCD thành công!");
                    def.data = new
                    {
                        status = "success",
                        response = result
                    };
                }
                else
                {
                    _logger.LogError("OCR CCCD service error: " + result);
                    def.meta = new(500, "OCR service trả về lỗi: " + result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Lỗi khi gửi ảnh CCCD: " + ex.Message);
                def.meta = new(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Posts the model as JSON to the configured crop OCR URL, falling back to a built-in
        /// address when the setting is absent. It returns the response whatever its status code.
        /// Transport errors and timeouts are logged and rethrown, so CropImageAndSendToOcr handles
        /// them in its catch.
        /// </summary>
        private async Task<HttpResponseMessage> SendCropOcrRequest(CropOcrModel cropOcrModel)
        {
            try
            {
                // URL của OCR service - có thể config từ appsettings
                string urlOcr = $"{_configuration["AppSettings:UrlCropOcr"] ?? "http://203.0.113.68:9090/api/crop-ocr"}";

                _logger.LogInformation("Gửi request đến OCR service: " + urlOcr);

                using (var client = new HttpClient())
                {
                    // Set timeout 5 phút vì OCR có thể mất thời gian
                    client.Timeout = TimeSpan.FromMinutes(5);

                    var jsonContent = JsonConvert.SerializeObject(cropOcrModel);
                    var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    // PostAsync buffers the response content by default, so the caller can still
                    // read the body after this HttpClient is disposed.
                    var response = await client.PostAsync(urlOcr, content);

                    _logger.LogInformation($"OCR service response status: {response.StatusCode}");

                    return response;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Lỗi khi gửi request đến OCR service: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The default credentials come from the user's own claims. An entry in listStorages whose
        /// type matches overrides the bucket and keys, but the endpoint always stays the user's
        /// own.
        /// </summary>
        /// <summary>The storage of the folder's type, as uploads choose it (type 1 when the folder has none).</summary>
        private S3Config GetS3ConfigOfFolder(UserClaims userClaims, int? folderId)
        {
            // Only the Type column is read. A null Type, or no matching row, yields null and
            // therefore falls back to type 1.
            var type = _archivesRepository.All(true).Where(a => a.Id == folderId).Select(a => a.Type).FirstOrDefault();
            return GetS3Config(userClaims, type ?? 1);
        }

        /// <summary>
        /// Throws a 400 CommonException when userClaims is null. It starts from the single bucket
        /// and keys in the claims, then scans listStorages. For "2::b2::k2::s2;;1::b1::k1::s1" and
        /// type 1, the first group is skipped and b1, k1 and s1 are used. The first matching group
        /// wins.
        /// </summary>
        public S3Config GetS3Config(UserClaims userClaims, int type)
        {
            if (userClaims == null)
            {
                throw new CommonException("Thông tin người dùng không hợp lệ", 400);
            }

            S3Config s3Config = new()
            {
                BucketName = userClaims.bucketName,
                AccessKey = userClaims.accessKey,
                SecretKey = userClaims.secretKey,
                EndPoint = userClaims.endpoint
            };
            try
            {
                if (!string.IsNullOrEmpty(userClaims.listStorages))
                {
                    // listStorages định dạng: "type::bucket::accessKey::secretKey;;..." ngăn cách cụm bởi ';;'
                    var cryptedStorages = userClaims.listStorages.Split(";;");
                    for (int i = 0; i < cryptedStorages.Length; i++)
                    {
                        var item = cryptedStorages[i];
                        // Empty groups, such as those left by a trailing ";;", are skipped.
                        if (string.IsNullOrEmpty(item)) continue;
                        var parts = item.Split("::");
                        // A group must split into exactly four parts with an integer type. A value
                        // containing "::" splits into more parts, so that group is ignored.
                        if (parts.Length == 4 && int.TryParse(parts[0], out var itemType) && itemType == type)
                        {
                            s3Config = new S3Config()
                            {
                                BucketName = parts[1],
                                AccessKey = parts[2],
                                SecretKey = parts[3],
                                EndPoint = userClaims.endpoint
                            };
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GetS3Config : {0}", ex.Message);
                // Any failure while parsing is logged and rethrown as a generic 500
                // CommonException.
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, 500);
            }
            return s3Config;
        }

        /// <summary>
        /// Returns twelve entries for the given year, one per month, counting the company's
        /// non-deleted records whose OCR completed in that month. The work runs synchronously, and
        /// the result is wrapped with Task.FromResult.
        /// </summary>
        public Task<DefaultResponse> GetDocumentRecognitionMonthlyStats(UserClaims userClaims, int year)
        {
            DefaultResponse def = new();

            try
            {
                var monthlyStats = new List<object>();

                // Tính toán thời gian bắt đầu và kết thúc năm
                var startOfYear = new DateTime(year, 1, 1);
                // A year outside the range DateTime accepts throws here, and the catch below
                // reports it as a 500.
                var endOfYear = new DateTime(year, 12, 31, 23, 59, 59);

                // Thực hiện group by ở database level - chỉ tính những hồ sơ đã hoàn thành OCR
                var monthlyData = _entityRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId
                               && (int)d.Status != (int)ApiEnums.Status.DELETE
                               && d.OcrStatus == ApiEnums.StatusOcr.COMPLETED
                               && d.OcrAt.HasValue
                               && d.OcrAt >= startOfYear
                               && d.OcrAt <= endOfYear)
                    .GroupBy(d => new { Year = d.OcrAt.Value.Year, Month = d.OcrAt.Value.Month })
                    .Select(g => new { Month = g.Key.Month, Count = g.Count() })
                    .ToList();

                // Tạo dictionary để dễ dàng truy xuất
                var monthlyDataDict = monthlyData.ToDictionary(x => x.Month, x => x.Count);

                // Tính toán thống kê theo từng tháng từ 1-12, bao gồm cả tháng không có dữ liệu
                for (int month = 1; month <= 12; month++)
                {
                    // Months with no matching records are reported as 0. Because the filter keeps
                    // a single year, each month appears at most once, so ToDictionary above cannot
                    // meet a duplicate key.
                    var count = monthlyDataDict.ContainsKey(month) ? monthlyDataDict[month] : 0;

                    // The label is the two-digit month and the year, so month 3 of year Y reads
                    // "03/Y".
                    monthlyStats.Add(new
                    {
                        Month = $"{month:D2}/{year}",
                        Total = count
                    });
                }

                def.data = monthlyStats;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting document recognition monthly stats: {ex.Message}");
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            return Task.FromResult(def);
        }
    }
}
