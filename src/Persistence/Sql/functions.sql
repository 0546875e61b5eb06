-- PostgreSQL functions that the services call by name.

-- Folders (ArchiveServices). Enum numbers are those of src/Shared/ApiEnums.cs:
-- EntityStatus.DELETED 99; StatusOcr.Inprocess 2, Done 3; StatusCheck.Done 2;
-- TypeDocument.File 2, Model 6, Template 7.

-- ArchiveServices.TreeAndSync.cs GetSubFoldersV2: select * from get_folders_v2(@p1 folderId, @p2 companyId, @p3 userId).
-- One row, one JSON text: the folder with "subfolder" = its direct children that the user may see (named in the
-- child's permissionuserid or in one of its permission rows), projected as GetSubFolders does
-- (ArchiveServices.SubFolders.cs), ordered as GetSortKey orders them (digits first, then by name).
CREATE OR REPLACE FUNCTION folder_json(p_id integer)
RETURNS jsonb LANGUAGE sql STABLE AS $$
  SELECT to_jsonb(a)
         || jsonb_build_object(
              'isocrsuccess',   a.numberfileocr = a.numberpage,
              'ischecksuccess', a.numberfilecheck = a.numberpage)
    FROM archives a WHERE a.id = p_id;
$$;

CREATE OR REPLACE FUNCTION get_folders_v2(p_id integer, p_company_id integer, p_user_id bigint)
RETURNS TABLE (result text) LANGUAGE sql STABLE AS $$
  SELECT (folder_json(a.id)
          || jsonb_build_object('subfolder', COALESCE((
               SELECT jsonb_agg(folder_json(c.id) ORDER BY (btrim(c.name) ~ '^[0-9]') DESC, lower(btrim(c.name)))
                 FROM archives c
                WHERE c.parentid = a.id AND c.companyid = p_company_id AND c.status <> 99
                  AND (p_user_id = ANY(c.permissionuserid)
                       OR EXISTS (SELECT 1 FROM archivespermissions ap
                                   WHERE ap.archiveid = c.id AND ap.status <> 99
                                     AND (p_user_id = ANY(ap.permissionuserid) OR p_user_id = ANY(ap.permissiontypeid))))),
               '[]'::jsonb)))::text
    FROM archives a
   WHERE a.id = p_id AND a.companyid = p_company_id AND a.status <> 99;
$$;

-- ArchiveServices.cs UpdateChildrenFolders: SELECT update_folder_document_counts_recursive_bycompany_v2(@p1 companyId,
-- @p2 type), type = folder.Type ?? 1. For every folder of the company and type, what UpdateChildrenFolders(Archive)
-- (ArchiveServices.ChildFolderCounts.cs) stores: over its own and all descendant folders' documents of the company, leaving out
-- types File, Model and Template, the count, the count in OCR or recognised, the count checked, and the pages.
CREATE OR REPLACE FUNCTION update_folder_document_counts_recursive_bycompany_v2(p_company_id integer, p_type integer)
RETURNS void LANGUAGE sql AS $$
  WITH RECURSIVE tree(root, id) AS (
      SELECT a.id, a.id FROM archives a
       WHERE a.companyid = p_company_id AND COALESCE(a.type, 1) = p_type
      UNION
      SELECT t.root, c.id FROM archives c JOIN tree t ON c.parentid = t.id
       WHERE c.companyid = p_company_id),
  agg AS (
      SELECT t.root,
             count(d.id)                                         AS nf,
             count(d.id) FILTER (WHERE d.ocrstatus IN (2, 3))    AS nfo,
             count(d.id) FILTER (WHERE d.checkstatus = 2)        AS nfc,
             COALESCE(sum(d.numberpage), 0)                      AS np
        FROM tree t
        LEFT JOIN documents d ON d.folderid = t.id AND d.companyid = p_company_id
             AND COALESCE(d.type, 0) NOT IN (2, 6, 7)
       GROUP BY t.root)
  UPDATE archives a
     SET numberfile = agg.nf, numberfileocr = agg.nfo, numberfilecheck = agg.nfc,
         numberpage = agg.np, updatedat = localtimestamp
    FROM agg WHERE a.id = agg.root;
$$;

-- DocumentService.cs (GetAllSubFolderIds): select * from get_list_id(@p1 folderId, @p2 companyId), read as
-- GetInt32(0). The folder itself and every folder under it; hidden (97-99) folders are left out.
CREATE OR REPLACE FUNCTION get_list_id(p_parent_id integer, p_company_id integer)
RETURNS SETOF integer LANGUAGE sql STABLE AS $$
  WITH RECURSIVE t(id) AS (
      SELECT a.id FROM archives a
       WHERE a.id = p_parent_id AND a.companyid = p_company_id AND a.status NOT IN (97, 98, 99)
      UNION
      SELECT c.id FROM archives c JOIN t ON c.parentid = t.id
       WHERE c.companyid = p_company_id AND c.status NOT IN (97, 98, 99))
  SELECT id FROM t;
$$;

-- DocumentService.Ocr.cs (GetAllDocumnetByFolderId): select * from public.get_list_documents_rec(@p1 folderId,
-- @p2 companyId, @p3 sampleConfigDocumentId (0 = any), @p4 page (from 1), @p5 pageSize (0 = all)).
-- The caller reads by position: 0 id, 1 folderid, 2 filename, 3 path, 4 sampleconfigdocumentid, 5 size (Int64),
-- 6 jsoncontent, 9 ocrstatus, 10 status, 11 createdat, 13 companyid, 18 jsongeneraldata, 20 checkstatus, 24 type.
-- The documents of the folder and of every folder under it, in upload order.
CREATE OR REPLACE FUNCTION get_list_documents_rec(p_folder_id integer, p_company_id integer,
    p_idt integer, p_page integer, p_page_size integer)
RETURNS TABLE (id integer, folderid integer, filename varchar, path varchar, sampleconfigdocumentid integer,
    size bigint, jsoncontent text, jsonoldata text, numberpage integer, ocrstatus integer,
    status integer, createdat timestamp, createdby text, companyid integer, createdbyid bigint,
    updatedat timestamp, updatedby text, updatedbyid bigint, jsongeneraldata text, configparamid bigint,
    checkstatus integer, usercheck1 bigint, usercheckby1 text, usercheck2 bigint, type integer)
LANGUAGE sql STABLE AS $$
  SELECT d.id, d.folderid, d.filename, d.path, d.sampleconfigdocumentid,
         d.size::bigint, d.jsoncontent, d.jsonoldata, d.numberpage, d.ocrstatus,
         d.status, d.createdat, d.createdby, d.companyid, d.createdbyid,
         d.updatedat, d.updatedby, d.updatedbyid, d.jsongeneraldata, d.configparamid,
         d.checkstatus, d.usercheck1, d.usercheckby1, d.usercheck2, d.type
    FROM documents d
   WHERE d.folderid IN (SELECT get_list_id(p_folder_id, p_company_id))
     AND d.companyid = p_company_id
     AND d.status NOT IN (97, 98, 99)
     AND (COALESCE(p_idt, 0) = 0 OR d.sampleconfigdocumentid = p_idt)
   ORDER BY d.id
  OFFSET GREATEST(COALESCE(p_page, 1) - 1, 0) * GREATEST(COALESCE(p_page_size, 0), 0)
   LIMIT CASE WHEN COALESCE(p_page_size, 0) > 0 THEN p_page_size END;
$$;

-- Check-grid exports (DocumentService.ExportCheckDocsAll.cs ExportExcelCheckDocsAll, DocumentService.CheckDocsExport.cs ExportExcelCheckDocsAllV2):
--   SELECT * FROM get_leaf_nodes_v2(@p1 folderId, @p2 templateId (0 = any), @p3 companyId)
--   SELECT * FROM get_leaf_nodes_v3(null, null, @p1 companyId)   (null folder: every folder of the company)
-- One row per document (a leaf of the folder tree) of the folders that hold files (ischildren) in and under the
-- folder, in folder and upload order. Read by position, each may be NULL: 2 the folder's profile JSON (its
-- TypeDocument.JsonGenaral (1) document, as GetDocumentArc reads it), 4 the document's jsoncontent, 5 its path.
-- The folder's own records, TypeDocument.JsonGenaral (1) and SOHOA (16), are not rows: the callers read them apart.
-- Hidden (97-99) folders and documents are left out.
CREATE OR REPLACE FUNCTION get_leaf_nodes_v3(p_folder_id integer, p_idt integer, p_company_id integer)
RETURNS TABLE (archive_id integer, archive_name text, profile_json text, document_id integer, json_content text,
               path text)
LANGUAGE sql STABLE AS $$
  SELECT a.id, a.name::text,
         (SELECT p.jsoncontent::text FROM documents p
           WHERE p.folderid = a.id AND p.type = 1 AND p.status NOT IN (97, 98, 99)
           ORDER BY p.id LIMIT 1),
         d.id, d.jsoncontent::text, d.path::text
    FROM archives a
    JOIN documents d ON d.folderid = a.id
   WHERE a.companyid = p_company_id AND a.ischildren AND a.status NOT IN (97, 98, 99)
     AND (p_folder_id IS NULL OR a.id IN (SELECT get_list_id(p_folder_id, p_company_id)))
     AND d.companyid = p_company_id AND d.status NOT IN (97, 98, 99)
     AND COALESCE(d.type, 0) NOT IN (1, 16)
     AND (COALESCE(p_idt, 0) = 0 OR d.sampleconfigdocumentid = p_idt)
   ORDER BY a.id, d.ordernumber, d.id;
$$;

CREATE OR REPLACE FUNCTION get_leaf_nodes_v2(p_folder_id integer, p_idt integer, p_company_id integer)
RETURNS TABLE (archive_id integer, archive_name text, profile_json text, document_id integer, json_content text,
               path text)
LANGUAGE sql STABLE AS $$ SELECT * FROM get_leaf_nodes_v3(p_folder_id, p_idt, p_company_id); $$;
