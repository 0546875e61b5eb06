/*
 * Extends the generic async repository for TemplateForm with int keys, adding a list lookup by
 * document form id and a single lookup by S3 key within a bucket.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common.Interfaces.Repository;

namespace ALSAVAN.Ocr.Api.Repositories.Interfaces;

public interface ITemplateFormRepository : IAsyncGenericRepository<TemplateForm, int>
{
    Task<List<TemplateForm>> GetByDocumentFormIdAsync(int documentFormId);
    Task<TemplateForm> GetByS3KeyAsync(string s3Key, string bucketName);
}
