using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Data;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Helper;
using ALSAVAN.Ocr.Api.Helper.Pagination;
using ALSAVAN.Ocr.Api.Helper.RabbitMQ;
using ALSAVAN.Ocr.Api.Helper.S3;
using ALSAVAN.Ocr.Api.QueryParams;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.ViewModels.AddViewModels;
using ALSAVAN.Ocr.Api.ViewModels.DataViewModels.System;
using ALSAVAN.Ocr.Api.ViewModels.EditViewModels;
using ALSAVAN.Ocr.Api.ViewModels.ViewViewModels;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class SampleConfigDocumentServices : ISampleConfigDocumentService
    {
        /// <summary>
        /// Looks up one template with Status 1 by id and returns it with its top-level items and
        /// their children. A missing row gives 404 and any exception gives 500, so callers read the
        /// outcome from meta rather than from a thrown error.
        /// </summary>
        public async Task<DefaultResponse> getById(
            int id
        )
        {
            DefaultResponse res = new DefaultResponse();
            try
            {
                // Success meta is set before the query, so every branch that does not overwrite it
                // reports 200.
                res.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // The item and child lookups sit inside the projection, so EF Core translates them
                // into the same query and does not run one query per item. All(true) is passed on
                // every lookup.
                var data = await _sampleConfigDocumentRepository.All(true)
                    .Where(e => e.Id == id && (int)e.Status == 1)
                    .Select(c => new {
                        c.Id,
                        c.Name,
                        c.Note,
                        c.Status,
                        c.TemplatePath,
                        c.FileName,
                        c.IsConfirm,
                        c.Type,
                        c.SampleConfigDocumentStatus,
                        c.PortraitTemplateFileName,
                        c.LandscapeTemplateFileName,
                        c.TemplateType,
                        c.FolderStructure,
                        c.FileNameStructure,
                        SampleConfigDocumentItems = _sampleConfigDocumentItemRepository.All(true)
                            .Where(e => e.SampleConfigDocumentId == c.Id && e.GroupId == null)
                            .Select(e => new {e.Order, e.Id, e.Required, e.Code, e.Name, e.Note, e.Type, e.SampleConfigDocumentId,
                                e.UpdatedAt, e.Source, e.Col, e.MinLength, e.MaxLength,
                                Percent = "",
                                Children = _sampleConfigDocumentItemRepository.All(true)
                                    .Where(p => p.GroupId == e.Id)
                                    .Select(x => new {x.Id, x.Code, x.Name, x.Order, x.Required, x.Type, x.Note, x.Source, x.Col, x.UpdatedAt, x.MinLength, x.MaxLength})
                                    .OrderBy(o => o.Order)
                                    .ThenBy(o => o.UpdatedAt)
                                    .ToList()
                            })
                            .OrderBy(p => p.Order)
                            .ThenBy(p => p.UpdatedAt)
                            .ToList(),
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy,
                    })
                    .FirstOrDefaultAsync();
                // No row matches when the id is unknown or its Status is not 1. Both cases give
                // the same 404.
                if (data == null)
                {
                    res.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                }
                else
                {
                    // data is left unset on 404 and 500, so only a found template carries a
                    // payload.
                    res.data = data;
                }
            }
            catch (Exception e)
            {
                // The exception is not logged or returned. Every failure, including database
                // errors, gives the same generic 500 message.
                res.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return res;
        }
    }
}
