/*
 * Loads the saved history rows for one document and returns them in the shared response envelope,
 * with a 200 status on success or a 500 status on any exception.
 */
using System.Linq.Expressions;
using System.Text.Json;
using DevExpress.XtraPrinting;
using ALSAVAN.Ocr.Api.Controllers;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Helpers;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Spire.Doc.Documents;
using Document = ALSAVAN.Ocr.Api.Entities.Document;
using System.Text.Unicode;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService :  IDocumentService
{
   
    public async Task<DefaultResponse> GetHistory(int id)
    {
        DefaultResponse response = new();
        try
        {
            // No ordering is applied, so rows come back in database order; a document with no
            // history still yields an empty list and a 200 status.
            var result = await _documentHistoryRepo.All(true).Where(p => p.DocumentId == id)
                .Select(r => new
                {
                    r.Id,
                    r.CreatedAt,
                    r.CreatedBy,
                    r.JsonOlData,
                    r.JsonGeneralData,
                    r.JsonContent,
                }).ToListAsync();
            response.data = result;
            response.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
        }
        catch (Exception ex)
        {
            // Only the message is logged, so the stack trace is lost.
            _logger.LogError(ex.Message);
            // On failure, data stays null and only meta carries the error.
            response.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }

        return response;
    }
}
