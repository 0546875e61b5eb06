/*
 * Adds two EF Core queries for TemplateForm to the generic async repository, and both return only
 * rows whose Status casts to 1. One lists all such templates for a document form, and the other
 * finds a single template by its S3 key and bucket.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Repositories;

public class TemplateFormRepository :
    AsyncGenericRepository<TemplateForm, int>, ITemplateFormRepository
{
    private readonly ALSAVANDbContext _context;
    public TemplateFormRepository(ALSAVANDbContext context) : base(context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Lấy nhiều templates theo DocumentFormId và Status = 1
    /// </summary>
    public async Task<List<TemplateForm>> GetByDocumentFormIdAsync(int documentFormId)
    {
        // An id with no match gives an empty list, and the highest Id comes first.
        return await _context.Set<TemplateForm>()
            .Where(x => x.DocumentFormId == documentFormId && (int)x.Status == 1)
            .OrderByDescending(x => x.Id).ToListAsync();
    }

    public async Task<TemplateForm?> GetByS3KeyAsync(string s3Key, string bucketName)
    {
        // Key and bucket must both match, and the result is null if no active row matches.
        return await _context.Set<TemplateForm>()
            .FirstOrDefaultAsync(x => x.S3Key == s3Key && x.S3BucketName == bucketName && (int)x.Status == 1);
    }
}
