/*
 * Recomputes a folder's document, OCR, check and page totals over its whole subfolder tree, depth
 * first. Each child folder is updated before its parent, so the totals the parent adds up are
 * already current. Every folder in the tree is saved with its own commit.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.ViewModels;

using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        public async Task UpdateChildrenFolders(Archive archive, UserClaims userClaims)
        {
            var folders = await _archivesRepository.All(true)
                .Where(a => a.ParentId == archive.Id &&
                            a.CompanyId == userClaims.companyId).ToListAsync();

            foreach (var fd in folders)
            {
                // Recursing first sets the child's totals on this same object, which the loop
                // below then reads.
                await UpdateChildrenFolders(fd, userClaims);
            }

            // This query is not run here. Each count and the sum below sends its own query. Items
            // of type File, Model or Template are left out.
            var documents = _documentRepository.All(true)
                .Where(d => d.FolderId == archive.Id &&
                            d.Type != ApiEnums.TypeDocument.File &&
                            d.Type != ApiEnums.TypeDocument.Model &&
                            d.Type != ApiEnums.TypeDocument.Template &&
                            d.CompanyId == userClaims.companyId);

            int numberFile = await documents
                .CountAsync();

            // Documents still being processed by OCR count as OCR'd, along with finished ones.
            int numberFileOcr = await documents
                .Where(d => d.OcrStatus == ApiEnums.StatusOcr.Inprocess || d.OcrStatus == ApiEnums.StatusOcr.Done)
                .CountAsync();

            int numberFileCheck = await documents
                .Where(d => d.CheckStatus == ApiEnums.StatusCheck.Done)
                .CountAsync();

            long numberPage = await documents
                .SumAsync(d => d.NumberPage ?? 0);

            // Adds each child's subtree totals to the direct counts. For example, 3 direct
            // documents plus children holding 5 and 0 gives a NumberFile of 8.
            foreach (var folder in folders)
            {
                numberFile += folder.NumberFile ?? 0;
                numberFileOcr += folder.NumberFileOcr ?? 0;
                numberFileCheck += folder.NumberFileCheck ?? 0;
                numberPage += folder.NumberPage ?? 0;
            }

            archive.NumberFile = numberFile;
            archive.NumberFileOcr = numberFileOcr;
            archive.NumberFileCheck = numberFileCheck;
            archive.NumberPage = numberPage;
            archive.UpdatedAt = DateTime.Now;
            archive.UpdatedById = userClaims.userId;
            archive.UpdatedBy = userClaims.fullName;

            _archivesRepository.Update(archive);

            // Commits once per folder, so a failure partway through leaves deeper folders already
            // saved.
            await _unitOfWork.CommitChangesAsync();
        }
    }
}
