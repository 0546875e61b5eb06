/*
 * Builds a tree of archive folders that a user may see. At the root (parentId 0) it reads
 * top-level archives whose PermissionUserId list holds the user. Deeper levels join the permission
 * table and call themselves for each child, so only non-root calls fill SubFolder. Both paths
 * project entities into ArchiveRespone in the query, then sort in memory with GetSortKey on Name.
 */
using System.Data;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using MassTransit.Internals.GraphValidation;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using Task = System.Threading.Tasks.Task;
namespace ALSAVAN.Ocr.Api.Services;

public partial class ArchiveServices: IArchiveService
{
	/// <summary>
	/// Recursion stops when a level returns no rows, because the foreach then has nothing to visit.
	/// </summary>
	private List<ArchiveRespone> GetSubFolders(int parentId, byte type, UserClaims userClaims)
	{
		List<ArchiveRespone> subfolders;
		IQueryable<Entities.Archive> queryArchive;

		// A parentId of 0 also matches rows whose ParentId is null. The Type filter also accepts
		// rows whose Type is null.
		if (parentId== 0)
		{
			queryArchive = _archivesRepository.All()
					.Where(arc => (arc.ParentId == parentId || arc.ParentId == null)
					&& (arc.Type == type || arc.Type == null)
					&& arc.PermissionUserId.Any(id => id == userClaims.userId)
					);	
			// Users whose roleLevel is not 1 only see archives of their own company. Level 1 keeps
			// archives of all companies, but the PermissionUserId check above still applies.
			if (userClaims.roleLevel !=1)
			{
				queryArchive = queryArchive.Where(x => x.CompanyId == userClaims.companyId);
			}
			// IsOcrSuccess is true when NumberFileOcr equals NumberPage, for example 5 OCR'd files
			// out of 5 pages. AsEnumerable moves the OrderBy into memory, since GetSortKey runs as
			// C# code.
			subfolders = queryArchive.Select(e => new ArchiveRespone
					{
						Id = e.Id, Name = e.Name, UpdatedAt = e.UpdatedAt, Note = e.Note, Status = e.Status,
						CreatedAt = e.CreatedAt, CreatedById = e.CreatedById, CreatedBy = e.CreatedBy, NumberFile = e.NumberFile, NumberFileOcr = e.NumberFileOcr, NumberFileCheck = e.NumberFileCheck, NumberPage = e.NumberPage, Level = e.Level, IsChildren = e.IsChildren, CompanyId = e.CompanyId, Password = e.Password, IsArc = e.IsArc ?? false, 
						IsCheck1 = e.IsCheck1 ?? false, IsCheck2 = e.IsCheck2 ?? false, IsCheckArc1 = e.IsCheckArc1 ?? false, IsCheckArc2 = e.IsCheckArc2 ?? false, UserCheck1 = e.UserCheck1, UserCheck2 = e.UserCheck2, UserCheckArc1 = e.UserCheckArc1, UserCheckArc2= e.UserCheckArc2, UserCheckBy1 = e.UserCheckBy1, UserCheckBy2 = e.UserCheckBy2,UserCheckByArc1 = e.UserCheckByArc1, UserCheckByArc2 = e.UserCheckByArc2, DateCheck1= e.DateCheck1, DateCheck2 = e.DateCheck2, DateCheckArc1 = e.DateCheckArc1, DateCheckArc2 = e.DateCheckArc2, 
						IsOcrSuccess = e.NumberFileOcr == e.NumberPage, IsCheckSuccess= e.NumberFileCheck == e.NumberPage,
						PermissionUserId = e.PermissionUserId, ConfigParamId = e.ConfigParamId,
						Type = e.Type, FolderClId = e.FolderClId, ParentId = e.ParentId
					})
					.AsEnumerable()
					.OrderBy(e => GetSortKey(e.Name))
					.ToList();
		}
		else
		{

			// The join yields one row per permission record, so an archive with three permission
			// rows appears three times until it is grouped. The type parameter is not used in this
			// filter.
			var query = from arc in _archivesRepository.All()
						join ap in _archivesPermissionRepository.All() on arc.Id equals ap.ArchiveId
						where arc.ParentId == parentId
						select new {arc,ap};
						
			// For roleLevel 1 no permission or company filter is applied to child folders.
			if (userClaims.roleLevel !=1)
			{
				query = query.Where(x => x.ap.PermissionTypeId.Contains(userClaims.userId) && x.arc.CompanyId == userClaims.companyId);
			}
			// Grouping by the archive entity folds the duplicate join rows back to one entry per
			// archive.
			var queryGroup= query.GroupBy(x => x.arc);
			subfolders = queryGroup.Select(e => new ArchiveRespone
					{
						Id = e.Key.Id, Name = e.Key.Name, UpdatedAt = e.Key.UpdatedAt, Note = e.Key.Note, Status = e.Key.Status,
						CreatedAt = e.Key.CreatedAt, CreatedById = e.Key.CreatedById, CreatedBy = e.Key.CreatedBy, NumberFile = e.Key.NumberFile, NumberFileOcr = e.Key.NumberFileOcr, NumberFileCheck = e.Key.NumberFileCheck, NumberPage = e.Key.NumberPage, Level = e.Key.Level, IsChildren = e.Key.IsChildren, CompanyId = e.Key.CompanyId, Password = e.Key.Password,
						IsOcrSuccess = e.Key.NumberFileOcr == e.Key.NumberPage, IsCheckSuccess= e.Key.NumberFileCheck == e.Key.NumberPage,
						ConfigParamId = e.Key.ConfigParamId, IsArc = e.Key.IsArc ?? false, 
						IsCheck1 = e.Key.IsCheck1 ?? false, IsCheck2 = e.Key.IsCheck2 ?? false, IsCheckArc1 = e.Key.IsCheckArc1 ?? false, IsCheckArc2 = e.Key.IsCheckArc2 ?? false,
						UserCheck1 = e.Key.UserCheck1, UserCheck2 = e.Key.UserCheck2, UserCheckArc1 = e.Key.UserCheckArc1, UserCheckArc2 = e.Key.UserCheckArc2, 
						UserCheckBy1 = e.Key.UserCheckBy1,   UserCheckBy2 = e.Key.UserCheckBy2,   UserCheckByArc1 = e.Key.UserCheckByArc1,   UserCheckByArc2 = e.Key.UserCheckByArc2,   
						DateCheck1 = e.Key.DateCheck1,   DateCheck2 = e.Key.DateCheck2,   DateCheckArc1 = e.Key.DateCheckArc1,   DateCheckArc2 = e.Key.DateCheckArc2, 
						FolderClId = e.Key.FolderClId, Type = e.Key.Type, ParentId = e.Key.ParentId
					})
					.AsEnumerable()
					.OrderBy(e => GetSortKey(e.Name))
					.ToList();	

			// Each child triggers another database query, so query count grows with the number of
			// folders in the tree.
			foreach (var x in subfolders)
			{
				x.SubFolder = GetSubFolders(x.Id,  type, userClaims);
			}

			
		}
		


		return subfolders;
	}

}
