/*
 * Saves uploaded Excel templates, images and JSON files to disk and returns the stored file names.
 * Each of the three methods loops over the form files, checks the extension and a 100 MB ceiling,
 * builds a new name from the original base name plus a timestamp or a GUID, and copies the stream
 * into a folder taken from configuration. A file that is rejected or throws is skipped and writes
 * its status into the shared response, and later files are still saved. Success status is set only
 * when every file in the collection was written, and the work runs synchronously before being
 * wrapped in a completed task.
 */
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using System.Threading.Channels;

namespace ALSAVAN.Ocr.Api.Services
{
    public class UploadService : IUploadService
    {
        /// <summary>
        /// Supplies the target folder for each kind of upload through the keys
        /// AppSettings:templates, Upload:UploadImage and Upload:UploadJson.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Provides WebRootPath, the base folder for templates and images; JSON uploads use the
        /// process working directory instead.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        private readonly ILogger<UploadService> _logger;

        public UploadService(IConfiguration configuration, IWebHostEnvironment env, ILogger<UploadService> logger)
        {
            _configuration = configuration;
            _env = env;
            _logger = logger;
        }

        /// <summary>
        /// Saves Excel workbooks into the AppSettings:templates folder under the web root, writing
        /// one timestamped copy for each accepted file.
        /// </summary>
        public Task<DefaultResponse> UploadTemplate(IFormFileCollection formFiles)
        {
            // A single response is shared by every file, so each rejection overwrites meta and
            // callers see only the last problem unless all files succeed.
            DefaultResponse _response = new DefaultResponse();
            try
            {
                _logger.LogInformation("Starting to upload {FileCount} files", formFiles.Count);
                // Holds only the generated file names, not full paths; the list becomes
                // response.data.
                List<string> listExcelPath = new List<string>();

                foreach (var formFile in formFiles)
                {
                    try
                    {
                        // 104857600 bytes is 100 × 1024 × 1024, the 100 MB limit that the message
                        // names.
                        int maxFileSize = 104857600;
                        IList<string> listExcelExt = new List<string>() { ".xlsx", ".xls" };
                        string fileExtension = Path.GetExtension(formFile.FileName);
                        string fileName = Path.GetFileNameWithoutExtension(formFile.FileName);

                        _logger.LogDebug("Processing template file: {FileName}, Size: {FileSize} bytes",
                            formFile.FileName, formFile.Length);

                        // List.Contains compares ordinally, so only lower-case ".xlsx" and ".xls"
                        // pass; "plan.XLSX" is rejected.
                        if (!listExcelExt.Contains(fileExtension))
                        {
                            string msg = string.Format("Bạn vui lòng upload đúng file có định dạng: .xlsx");
                            _logger.LogWarning("Invalid file extension: {Extension} for file {FileName}",
                                fileExtension, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length > maxFileSize)
                        {
                            string msg = string.Format("Bạn vui lòng upload file excel có dung lượng nhỏ hơn 100MB.");
                            _logger.LogWarning("File size too large: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length < 0L)
                        {
                            string msg = string.Format("Bạn vui lòng upload file excel ảnh có dung lượng lớn hơn 1KB.");
                            _logger.LogWarning("File size too small: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else
                        {
                            string directoryPath = _configuration["AppSettings:templates"];
                            string webRootPath = _env.WebRootPath;
                            // This is plain concatenation, not Path.Combine, so the setting needs
                            // a leading separator: WebRootPath "/app/wwwroot" plus "/templates"
                            // gives "/app/wwwroot/templates".
                            string filePath = webRootPath + directoryPath;
                            _logger.LogDebug("Creating directory if not exists: {Path}", filePath);

                            if (!Directory.Exists(filePath))
                            {
                                System.IO.Directory.CreateDirectory(filePath);
                            }

                            DateTime fileTime = DateTime.Now;
                            // The yyyyMMddHHmmssfff format is a 17-digit local timestamp to the
                            // millisecond, so "plan.xlsx" becomes "plan_<17 digits>.xlsx"; two
                            // files with the same name saved in the same millisecond get the same
                            // target.
                            string newFileName = $"{fileName}_{fileTime:yyyyMMddHHmmssfff}{fileExtension}";
                            string fullPath = Path.Combine(filePath, newFileName);

                            _logger.LogDebug("Saving Excel file to: {FullPath}", fullPath);
                            // FileMode.Create truncates any existing file of that name, so a name
                            // collision replaces the earlier copy.
                            using (var fileStream = new FileStream(fullPath, FileMode.Create))
                            {
                                formFile.CopyTo(fileStream);
                            }

                            listExcelPath.Add(newFileName);
                            _logger.LogInformation("Successfully uploaded excel file: {FileName}", formFile.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An I/O or stream error marks the response 500, but the loop still goes
                        // on to the next file.
                        _logger.LogError(ex, "Error uploading excel file: {FileName}", formFile.FileName);
                        _response.meta = new Meta(MessageConstant.Code500, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
                    }
                }

                _response.data = listExcelPath;
                // The counts must match exactly: with 3 files and 1 rejected, 2 names are returned
                // and meta keeps the rejection; an empty collection gives 0 == 0 and reports
                // success.
                if (listExcelPath.Count == formFiles.Count) _response.meta = new Meta(MessageConstant.Code200, "Thành công!");
                _logger.LogInformation("Completed uploading {FileCount} excel files", listExcelPath.Count);
            }
            catch (Exception ex)
            {
                // This is reached when the collection itself fails, for example a null formFiles
                // throwing at the first Count access; data is then left unset.
                _logger.LogError(ex, "Error in UploadTemplate method");
                _response.meta = new Meta(MessageConstant.Code500, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            // All the file work above is blocking; only the finished result is wrapped in a task.
            return Task.FromResult(_response);
        }

        /// <summary>
        /// Stores images under the Upload:UploadImage folder in the web root and gives each file a
        /// GUID suffix, so repeated uploads of the same name do not clash.
        /// </summary>
        public Task<DefaultResponse> UploadImage(IFormFileCollection formFiles)
        {
            DefaultResponse _response = new DefaultResponse();
            try
            {
                _logger.LogInformation("Starting to upload {FileCount} images", formFiles.Count);
                List<string> listFilePath = new List<string>();

                foreach (var formFile in formFiles)
                {
                    try
                    {
                        int maxFileSize = 104857600;
                        IList<string> listImgExt = new List<string>() { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".svg" };
                        // The extension is everything from the last dot, so "scan.tar.png" yields
                        // ".png". For a name without a dot, LastIndexOf returns -1, Substring
                        // throws, and the inner catch records the failure.
                        string fileExtension = formFile.FileName.Substring(formFile.FileName.LastIndexOf('.'));
                        string filenameNotExt = Path.GetFileNameWithoutExtension(formFile.FileName);
                        // Lowercasing makes the check case-insensitive, and the saved file keeps
                        // the lower-case form: "Photo.JPG" becomes "Photo_<guid>.jpg".
                        string fileExtLower = fileExtension.ToLower();

                        _logger.LogDebug("Processing file: {FileName}, Size: {FileSize} bytes", formFile.FileName, formFile.Length);

                        if (!listImgExt.Contains(fileExtLower))
                        {
                            string msg = string.Format($"Bạn vui lòng upload hình ảnh có định dạng: .jpg, .jpeg, .gif, .png, .bmp, .svg");
                            _logger.LogWarning("Invalid file extension: {Extension} for file {FileName}",
                                fileExtLower, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length > maxFileSize)
                        {
                            string msg = string.Format($"Bạn vui lòng upload hình ảnh có dung lượng nhỏ hơn 100MB.");
                            _logger.LogWarning("File size too large: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length < 0L)
                        {
                            string msg = string.Format($"Bạn vui lòng upload hình ảnh có dung lượng lớn hơn 1KB.");
                            _logger.LogWarning("File size too small: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else
                        {
                            string directoryPath = _configuration["Upload:UploadImage"];
                            string webRootPath = _env.WebRootPath;
                            // Path.Combine returns directoryPath alone when it is rooted, so an
                            // absolute setting places images outside the web root.
                            string filePath = Path.Combine(webRootPath, directoryPath);
                            // CreateDirectory does nothing when the folder already exists, which
                            // is why no Exists check comes first.
                            System.IO.Directory.CreateDirectory(filePath);
                            string newFileName = $"{filenameNotExt}_{Guid.NewGuid().ToString()}{fileExtLower}";
                            string fullPath = Path.Combine(filePath, newFileName);

                            _logger.LogDebug("Saving file to: {FullPath}", fullPath);
                            using (var fileStream = new FileStream(fullPath, FileMode.Create))
                            {
                                formFile.CopyTo(fileStream);
                            }

                            listFilePath.Add(newFileName);
                            _logger.LogInformation("Successfully uploaded file: {FileName}", formFile.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error uploading file: {FileName}", ex.Message);
                        // Failures here are reported with Code200 and a failure message, unlike
                        // the Code500 used in UploadTemplate, so the status code alone does not
                        // tell them apart from success.
                        _response.meta = new Meta(MessageConstant.Code200, "Tải dữ liệu không thành công!");
                    }
                }
                _response.data = listFilePath;
                // Success is set only when every file was saved; otherwise meta keeps the status
                // of the last file that failed.
                if (listFilePath.Count == formFiles.Count) _response.meta = new Meta(MessageConstant.Code200, "Thành công!");
                _logger.LogInformation("Completed uploading {FileCount} images", listFilePath.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UploadImage method");
                _response.meta = new Meta(MessageConstant.Code500, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            return Task.FromResult(_response);
        }

        /// <summary>
        /// Stores .json files under Upload:UploadJson relative to the process working directory,
        /// not the web root, using the same timestamped naming as templates.
        /// </summary>
        public Task<DefaultResponse> UploadJson(IFormFileCollection formFiles)
        {
            DefaultResponse _response = new DefaultResponse();

            try
            {
                _logger.LogInformation("Starting to upload {FileCount} JSON files", formFiles.Count);
                List<string> listJsonPath = new List<string>();

                foreach (var formFile in formFiles)
                {
                    try
                    {
                        int maxFileSize = 104857600;
                        IList<string> listJsonExt = new List<string>() { ".json" };
                        // Path.GetExtension keeps the dot and the case, so only lower-case ".json"
                        // passes; a name without a dot gives an empty extension and is rejected
                        // without throwing.
                        string fileExtension = Path.GetExtension(formFile.FileName);
                        string fileName = Path.GetFileNameWithoutExtension(formFile.FileName);

                        _logger.LogDebug("Processing JSON file: {FileName}, Size: {FileSize} bytes",
                            formFile.FileName, formFile.Length);

                        if (!listJsonExt.Contains(fileExtension))
                        {
                            string msg = string.Format("Bạn vui lòng upload đúng file có định dạng: .json");
                            _logger.LogWarning("Invalid file extension: {Extension} for file {FileName}",
                                fileExtension, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length > maxFileSize)
                        {
                            string msg = string.Format("Bạn vui lòng upload file json có dung lượng nhỏ hơn 100MB.");
                            _logger.LogWarning("File size too large: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else if (formFile.Length < 0L)
                        {
                            string msg = string.Format("Bạn vui lòng upload file json ảnh có dung lượng lớn hơn 1KB.");
                            _logger.LogWarning("File size too small: {FileSize} bytes for file {FileName}",
                                formFile.Length, formFile.FileName);
                            _response.meta = new Meta(MessageConstant.Code600, msg);
                        }
                        else
                        {
                            string directoryPath = _configuration["Upload:UploadJson"];
                            // Despite the variable name, this is the current working directory,
                            // which depends on how the host process was started.
                            string webRootPath = Directory.GetCurrentDirectory();
                            string filePath = Path.Combine(webRootPath, directoryPath);
                            _logger.LogDebug("Creating directory if not exists: {Path}", filePath);

                            if (!Directory.Exists(filePath))
                            {
                                System.IO.Directory.CreateDirectory(filePath);
                            }

                            DateTime fileTime = DateTime.Now;
                            // The name uses the same millisecond timestamp as templates, so the
                            // same name uploaded twice within one millisecond maps to a single
                            // file.
                            string newFileName = $"{fileName}_{fileTime:yyyyMMddHHmmssfff}{fileExtension}";
                            string fullPath = Path.Combine(filePath, newFileName);

                            _logger.LogDebug("Saving JSON file to: {FullPath}", fullPath);
                            using (var fileStream = new FileStream(fullPath, FileMode.Create))
                            {
                                formFile.CopyTo(fileStream);
                            }

                            listJsonPath.Add(newFileName);
                            _logger.LogInformation("Successfully uploaded JSON file: {FileName}", formFile.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error uploading JSON file: {FileName}", formFile.FileName);
                        // A save error is reported as Code200 with a failure message, and the loop
                        // continues with the remaining files.
                        _response.meta = new Meta(MessageConstant.Code200, "Tải dữ liệu không thành công!");
                    }
                }

                _response.data = listJsonPath;
                // Success is reported only when all files were written; an empty collection also
                // counts as success and returns an empty list.
                if (listJsonPath.Count == formFiles.Count) _response.meta = new Meta(MessageConstant.Code200, "Thành công!");
                _logger.LogInformation("Completed uploading {FileCount} JSON files", listJsonPath.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UploadJson method");
                _response.meta = new Meta(MessageConstant.Code500, ALSAVAN.Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }

            return Task.FromResult(_response);
        }
    }
}
