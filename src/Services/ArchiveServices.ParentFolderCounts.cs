/*
 * Recomputes a folder's file, recognition, checked-file and page totals after something inside it
 * changes, then repeats this for each ancestor up to the top. Each folder's total is the sum of
 * its direct documents of the counted types and the stored totals of its direct subfolders. A
 * folder's totals are committed before moving up, because the next level up sums that folder's
 * stored values.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services;

public partial class ArchiveServices : IArchiveService
{
    /// <summary>
    /// The argument is the changed item; the folder that gets updated is its parent.
    /// </summary>
    public Task UpdateParentFolders(Archive archive, UserClaims userClaims) => UpdateDocumentCount(archive, userClaims);

    private async Task UpdateDocumentCount(Archive archive, UserClaims userClaims)
    {
        // A ParentId of 0 or null marks a top-level item and ends the upward walk.
        if (archive.ParentId == 0 || archive.ParentId == null) return;

        var parentFolder = await _archivesRepository.All(true).FirstOrDefaultAsync(a => a.Id == archive.ParentId);
        if (parentFolder == null) return;

        // Only direct subfolders are read, because their stored totals already cover deeper
        // levels.
        var documentInFolder = await _archivesRepository.All(true).Where(a => a.ParentId == parentFolder.Id).ToListAsync();
        var documents = await _documentRepository.All(true)
            .Where(d => d.FolderId == parentFolder.Id && d.Type != ApiEnums.TypeDocument.File && d.Type != ApiEnums.TypeDocument.Model && d.Type != ApiEnums.TypeDocument.Template).ToListAsync();

        // Example: 3 counted documents plus one subfolder with NumberFile 5 gives SumFile 8.
        int SumFile = documents.Count;
        // Counted as UpdateChildrenFolders(Archive) counts: a file in recognition or recognised.
        int SumFileOcr = documents.Count(d => d.OcrStatus == ApiEnums.StatusOcr.Inprocess || d.OcrStatus == ApiEnums.StatusOcr.Done);
        int SumCheckFile = documents.Count(d => d.CheckStatus == ApiEnums.StatusCheck.Checked);
        // A missing page count adds 0.
        long SumCountPage = documents.Sum(d => d.NumberPage ?? 0);
        foreach (var document in documentInFolder)
        {
            SumFile += document.NumberFile ?? 0;
            SumFileOcr += document.NumberFileOcr ?? 0;
            SumCheckFile += document.NumberFileCheck ?? 0;
            SumCountPage += document.NumberPage ?? 0;
        }

        parentFolder.NumberFile = SumFile;
        parentFolder.NumberFileOcr = SumFileOcr;
        parentFolder.NumberFileCheck = SumCheckFile;
        parentFolder.NumberPage = SumCountPage;
        parentFolder.UpdatedAt = DateTime.Now;
        parentFolder.UpdatedById = userClaims.userId;
        parentFolder.UpdatedBy = userClaims.fullName;

        await _unitOfWork.CommitChangesAsync();
        // This runs after the commit, so the grandparent's sum reads this folder's new totals.
        await UpdateParentFolders(parentFolder, userClaims);
    }
}
