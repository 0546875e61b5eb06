-- PostgreSQL functions that the services call by name.

-- Folders (ArchiveServices). Enum numbers are those of src/Shared/ApiEnums.cs:
-- EntityStatus.DELETED 99; StatusOcr.Inprocess 2, Done 3; StatusCheck.Done 2;
-- TypeDocument.File 2, Model 6, Template 7.

-- ArchiveServices.6.cs GetSubFoldersV2: select * from get_folders_v2(@p1 folderId, @p2 companyId, @p3 userId).
-- One row, one JSON text: the folder with "subfolder" = its direct children that the user may see (named in the
-- child's permissionuserid or in one of its permission rows), projected as GetSubFolders does
-- (ArchiveServices.5.cs), ordered as GetSortKey orders them (digits first, then by name).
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
-- (ArchiveServices.12.cs) stores: over its own and all descendant folders' documents of the company, leaving out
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
