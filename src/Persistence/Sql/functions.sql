-- PostgreSQL functions that the services call by name.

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

-- DocumentService.2.cs (GetAllDocumnetByFolderId): select * from public.get_list_documents_rec(@p1 folderId,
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
