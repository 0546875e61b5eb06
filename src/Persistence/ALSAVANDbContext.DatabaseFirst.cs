/*
 * Configures how nine entity classes map to PostgreSQL: table names, named primary keys, lowercase
 * column names, column types, length bounds, required flags and database defaults. EF Core runs
 * OnModelCreating when it first builds the model for this context type, and migrations compare the
 * resulting model with the snapshot, so each mapping here must agree with it or the next migration
 * will change the schema. The entity blocks declare no relationships, so id columns such as
 * ArchiveId or PhysicalWarehouseId hold plain values the database does not check.
 * OnModelCreatingPartial runs last and lets another part of the class add to or override these
 * mappings.
 */
using System;
using Microsoft.EntityFrameworkCore;
using ALSAVAN.Shared.DataAccess.Persistence;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Persistence;

public partial class ALSAVANDbContext : BaseDbContext
{
    /// <summary>
    /// The empty body leaves all setup to BaseDbContext's parameterless constructor, which C# runs
    /// first.
    /// </summary>
    public ALSAVANDbContext()
    {
    }

    /// <summary>
    /// EF Core calls this once when it first builds the model for this context type and caches the
    /// result, so a change here takes effect on restart and, if it alters the schema, needs a new
    /// migration.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registers the uuid-ossp PostgreSQL extension on the model, which migrations turn into a
        // CREATE EXTENSION IF NOT EXISTS step; it supplies UUID generation functions in the
        // database.
        modelBuilder.HasPostgresExtension("uuid-ossp");

        // Each property names its column and type explicitly, so renaming a C# property keeps the
        // existing column unless HasColumnName changes too.
        modelBuilder.Entity<Archive>(entity =>
        {
            // The constraint name must stay pk_archives to match the migration snapshot; a
            // different name would make the next migration rename the key.
            entity.HasKey(e => e.Id).HasName("pk_archives");

            entity.ToTable("archives");

            // Generated on add under Npgsql's identity-by-default convention, as the snapshot
            // records: an Archive saved with Id 0 gets its id from the database.
            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");
            // EF does not check IsRequired or HasMaxLength before saving; a null or 251-character
            // Name is rejected by PostgreSQL when the row is written.
            entity.Property(e => e.Name)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("name");
            // The three NumberFile columns are nullable; a null property is stored as NULL, not 0.
            entity.Property(e => e.NumberFile)
                .HasColumnType("integer")
                .HasColumnName("numberfile");

            entity.Property(e => e.NumberFileCheck)
               .HasColumnType("integer")
               .HasColumnName("numberfilecheck");

            entity.Property(e => e.NumberFileOcr)
               .HasColumnType("integer")
               .HasColumnName("numberfileocr");

            // With HasDefaultValue(1), EF treats null as unset for this int? property: a new
            // Archive with Level null is inserted as 1, while Level 3 is written as 3.
            entity.Property(e => e.Level)
                .HasDefaultValue(1)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("level");
            // Status has no default on archives, so the entity's value at save time is written as
            // is.
            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.Note)
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("note");
            // A new Archive with ParentId null is inserted with 0, so NULL never comes from an
            // insert; an update that sets ParentId to null can still store NULL.
            entity.Property(e => e.ParentId)
               .HasDefaultValue(0)
               .ValueGeneratedOnAdd()
               .HasColumnType("integer")
               .HasColumnName("parentid");
            // A list property mapped to bigint[]; an UPDATE rewrites the whole array, so adding
            // one id saves the complete list again.
            entity.Property(e => e.PermissionUserId)
               .HasColumnType("bigint[]")
               .HasColumnName("permissionuserid");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            // The six Created and Updated mappings recur on every entity below with the same
            // types, except that the level and warehouse tables store the By names as text.
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");

            // DataStoredOn, IsArc, IsCheck1 and IsCheck2 are nullable columns with no defaults, so
            // each saves NULL when its property is null.
            entity.Property(e => e.DataStoredOn)
                .HasColumnType("integer")
                .HasColumnName("datastoredon");
            entity.Property(e => e.IsArc)
                .HasColumnType("boolean")
                .HasColumnName("isarc");
            entity.Property(e => e.IsCheck1)
                .HasColumnType("boolean")
                .HasColumnName("ischeck1");
            entity.Property(e => e.IsCheck2)
                .HasColumnType("boolean")
                .HasColumnName("ischeck2");
            // The snapshot types IsChildren as a non-nullable bool, so the column is NOT NULL and
            // a new Archive saves false unless it is set.
            entity.Property(e => e.IsChildren)
                .HasColumnType("boolean")
                .HasColumnName("ischildren");
            // bigint here, unlike Document's integer NumberPage; a total above 2,147,483,647 fits
            // this column but not an int.
            entity.Property(e => e.NumberPage)
                .HasColumnType("bigint")
                .HasColumnName("numberpage");
            // Uses the same physicalwarehouseid column name as documents and
            // physicalwarehouseitems; no relationship to physicalwarehouses is configured.
            entity.Property(e => e.physicalwarehouseid)
                .HasColumnType("integer")
                .HasColumnName("physicalwarehouseid");
            // Capped at 250 characters and nullable; a longer value fails on save.
            entity.Property(e => e.password)
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("password");

        });

        // ArchivesPermission is keyed by a Guid generated on add; EF Core fills it on the client
        // when Id is still Guid.Empty.
        modelBuilder.Entity<ArchivesPermission>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_archivespermissions");

            entity.ToTable("archivespermissions");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");
            // ArchiveId holds an Archive key, but no HasOne or foreign key is configured, so
            // deleting an Archive leaves these rows in place.
            entity.Property(e => e.ArchiveId)
                .HasColumnType("integer")
                .HasColumnName("archiveid");
            entity.Property(e => e.PermissionUserId)
                .HasColumnType("bigint[]")
                .HasColumnName("permissionuserid");
            // IsRequired on the list makes the column NOT NULL: a null list fails on save, while
            // an empty list is stored as an empty array.
            entity.Property(e => e.PermissionTypeId)
                .IsRequired()
                .HasColumnType("bigint[]")
                .HasColumnName("permissiontypeid");
            entity.Property(e => e.PermissionType)
                .HasColumnType("integer")
                .HasColumnName("permissiontype");
            // ArchivePermission and DocumentPermissionsInArchive share a 20-character bound;
            // PostgreSQL rejects a longer string instead of truncating it.
            entity.Property(e => e.ArchivePermission)
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("archivepermission");

            entity.Property(e => e.DocumentPermissionsInArchive)
                .HasMaxLength(20)
                .HasColumnType("character varying(20)")
                .HasColumnName("documentpermissionsinarchive");
            // DocumentUserType is optional while PermissionType is NOT NULL, as the snapshot
            // records.
            entity.Property(e => e.DocumentUserType)
                .HasColumnType("integer")
                .HasColumnName("documentusertype");
            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // Document is keyed like Archive, by an int generated on add through the identity
        // convention.
        modelBuilder.Entity<Document>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_documents");

            entity.ToTable("documents");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");
            // The three Json columns are text, not jsonb: any string is stored, and PostgreSQL
            // neither validates it as JSON nor applies JSON operators to it without a cast.
            entity.Property(e => e.JsonContent)
                .HasColumnType("text")
                .HasColumnName("jsoncontent");
            entity.Property(e => e.JsonGeneralData)
                .HasColumnType("text")
                .HasColumnName("jsongeneraldata");
            entity.Property(e => e.JsonOlData)
                .HasColumnType("text")
                .HasColumnName("jsonoldata");
            // A nullable int holding a SampleConfigDocument key; no relationship is configured, so
            // the database does not check that the row exists.
            entity.Property(e => e.SampleConfigDocumentId)
                .HasColumnType("integer")
                .HasColumnName("sampleconfigdocumentid");
            // PostgreSQL rounds to two decimals on save, so a Size of 1024.567 becomes 1024.57; 16
            // digits fit before the point, so 10^16 or more fails.
            entity.Property(e => e.Size)
                .HasColumnType("decimal(18,2)")
                .HasColumnName("size");
            entity.Property(e => e.FileName)
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("filename");
            // Path and FileName both allow 250 characters; a longer path is rejected rather than
            // cut.
            entity.Property(e => e.Path)
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("path");
            entity.Property(e => e.FolderId)
                .HasColumnType("integer")
                .HasColumnName("folderid");
            entity.Property(e => e.Type)
                .HasColumnType("integer")
                .HasColumnName("type");
            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            // CheckStatus and the UserCheck columns are optional; the ids are bigint and the
            // UserCheckBy names allow 1000 characters.
            entity.Property(e => e.CheckStatus)
                .HasColumnType("integer")
                .HasColumnName("checkstatus");
            entity.Property(e => e.UserCheck1)
                .HasColumnType("bigint")
                .HasColumnName("usercheck1");
            entity.Property(e => e.UserCheckBy1)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("usercheckby1");
            entity.Property(e => e.UserCheck2)
                .HasColumnType("bigint")
                .HasColumnName("usercheck2");
            entity.Property(e => e.UserCheckBy2)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("usercheckby2");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
            // bigint, the same type ConfigParamId has on archives.
            entity.Property(e => e.ConfigParamId)
                .HasColumnType("bigint")
                .HasColumnName("configparamid");

            // ocr
            entity.Property(e => e.OcrStatus)
                .HasColumnType("integer")
                .HasColumnName("ocrstatus");
            // numeric without scale keeps OcrPercentage exactly, so 97.125 stays 97.125, whereas
            // Size above is rounded to two places.
            entity.Property(e => e.OcrPercentage)
                .HasColumnType("numeric")
                .HasColumnName("ocrpercentage");
            // DateCheck1 and DateCheck2 are nullable timestamps without time zone; values read
            // back carry DateTimeKind Unspecified.
            entity.Property(e => e.DateCheck1)
                .HasColumnType("timestamp")
                .HasColumnName("datecheck1");
            entity.Property(e => e.DateCheck2)
                .HasColumnType("timestamp")
                .HasColumnName("datecheck2");

            // IsCheckFirst and IsCheckSecond are nullable booleans separate from the DateCheck
            // columns; nothing here keeps a flag and its date consistent.
            entity.Property(e => e.IsCheckFirst)
                .HasColumnType("boolean")
                .HasColumnName("ischeckfirst");
            entity.Property(e => e.IsCheckSecond)
                .HasColumnType("boolean")
                .HasColumnName("ischecksecond");

            // integer here but bigint on archives; adding many documents' page counts in int
            // arithmetic wraps past 2,147,483,647 unless done as long.
            entity.Property(e => e.NumberPage)
                .HasColumnType("integer")
                .HasColumnName("numberpage");
            // Maps the nullable PhysicalWarehouseId declared in the Document partial class; no
            // foreign key is configured.
            entity.Property(e => e.PhysicalWarehouseId)
                .HasColumnType("integer")
                .HasColumnName("physicalwarehouseid");

        });

        // The Guid key is generated on add like the other Guid-keyed entities.
        modelBuilder.Entity<HistorySampleConfigDocument>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_historysampleconfigdocuments");

            entity.ToTable("historysampleconfigdocuments");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");
            // ConfigJson is capped at 5000 characters; a larger configuration fails on save
            // instead of being shortened.
            entity.Property(e => e.ConfigJson)
                .HasMaxLength(5000)
                .HasColumnType("character varying(5000)")
                .HasColumnName("configjson");
            // SampleConfigDocumentId is a non-nullable int on the entity, so the column is NOT
            // NULL and an unset value saves as 0.
            entity.Property(e => e.SampleConfigDocumentId)
                .HasColumnType("integer")
                .HasColumnName("sampleconfigdocumentid");
            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // Every string here is unbounded text, so no length errors arise; only a null HeaderName
        // or Code is rejected.
        modelBuilder.Entity<LevelNameArchive>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_levelnamesarchives");

            entity.ToTable("levelnamesarchives");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");
            entity.Property(e => e.HeaderName)
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("headername");
            entity.Property(e => e.Code)
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("code");
            // Level has no database default, unlike Archive.Level, so an unset Level saves as 0.
            entity.Property(e => e.Level)
                .HasColumnType("integer")
                .HasColumnName("level");
            // Default 1 with generation on add: a new row whose Status still holds 0 is inserted
            // with 1; to store 0, a later update must write it.
            entity.Property(e => e.Status)
                .HasDefaultValue(1)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasColumnType("text")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasColumnType("text")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // PhysicalWarehouse's int key takes the identity-by-default convention; Code and Name are
        // required, Img and Address optional.
        modelBuilder.Entity<PhysicalWarehouse>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_physicalwarehouses");

            entity.ToTable("physicalwarehouses");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");
            entity.Property(e => e.Code)
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("code");
            entity.Property(e => e.Name)
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("name");
            // Same Status default as levelnamesarchives: inserting 0 stores 1.
            entity.Property(e => e.Status)
                .HasDefaultValue(1)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.Img)
                .HasColumnType("text")
                .HasColumnName("img");
            entity.Property(e => e.Address)
                .HasColumnType("text")
                .HasColumnName("address");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasColumnType("text")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasColumnType("text")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // PhysicalWarehouseItem is keyed by a Guid generated on add.
        modelBuilder.Entity<PhysicalWarehouseItem>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_physicalwarehouseitems");

            entity.ToTable("physicalwarehouseitems");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");
            entity.Property(e => e.Name)
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("name");
            // A nullable uuid with no default, so an item saved with null ParentId keeps NULL,
            // unlike archives.parentid, which becomes 0.
            entity.Property(e => e.ParentId)
                .HasColumnType("uuid")
                .HasColumnName("parentid");
            entity.Property(e => e.PhysicalWarehouseId)
                .HasColumnType("integer")
                .HasColumnName("physicalwarehouseid");
            entity.Property(e => e.Status)
                .HasDefaultValue(1)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("status");
            // The TypeLocation enum is stored as its number; null stays NULL.
            entity.Property(e => e.TypeLocation)
                .HasColumnType("integer")
                .HasColumnName("typelocation");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasColumnType("text")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasColumnType("text")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // Name, TemplatePath and FileName are required and capped at 250 characters; ReasonChange
        // allows 500.
        modelBuilder.Entity<SampleConfigDocument>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_sampleconfigdocuments");

            entity.ToTable("sampleconfigdocuments");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("id");
            entity.Property(e => e.Name)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("name");
            entity.Property(e => e.TemplatePath)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("templatepath");
            entity.Property(e => e.Note)
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("note");
            // The StatusActive enum property is stored by its number in a NOT NULL column,
            // separate from the Status column below.
            entity.Property(e => e.SampleConfigDocumentStatus)
                .HasColumnType("integer")
                .HasColumnName("sampleconfigdocumentstatus");

            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            entity.Property(e => e.Type)
                .HasColumnType("integer")
                .HasColumnName("type");
            entity.Property(e => e.IsConfirm)
                .IsRequired()
                .HasColumnType("boolean")
                .HasColumnName("isconfirm")
                .HasDefaultValue(null);
            entity.Property(e => e.ReasonChange)
                .HasMaxLength(500)
                .HasColumnType("character varying(500)")
                .HasColumnName("reasonchange");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
            entity.Property(e => e.FileName)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("filename");
        });

        // Code and Name are required at 250 characters each; Note allows 1000.
        modelBuilder.Entity<SampleConfigItemDocument>(entity =>
        {
            entity.HasKey(e => e.Id).HasName("pk_sampleconfigitemdocuments");

            entity.ToTable("sampleconfigitemdocuments");

            entity.Property(e => e.Id)
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");
            entity.Property(e => e.Code)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("code");
            entity.Property(e => e.CompanyId)
                .HasColumnType("integer")
                .HasColumnName("companyid");
            entity.Property(e => e.CreatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("createdat");
            entity.Property(e => e.CreatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("createdby");
            entity.Property(e => e.CreatedById)
                .HasColumnType("bigint")
                .HasColumnName("createdbyid");
            entity.Property(e => e.GroupId)
                .HasColumnType("uuid")
                .HasColumnName("groupid");
            // IsSearch and Required have no database default, so the true set by the entity's
            // initializers is stored unless code changes it first.
            entity.Property(e => e.IsSearch)
                .HasColumnType("boolean")
                .HasColumnName("issearch");
            entity.Property(e => e.Name)
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("character varying(250)")
                .HasColumnName("name");
            entity.Property(e => e.Note)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("note");
            // Maps to a column named order, a reserved SQL word; generated SQL quotes it, but
            // hand-written SQL must write it in double quotes.
            entity.Property(e => e.Order)
                .HasColumnType("integer")
                .HasColumnName("order");
            entity.Property(e => e.Required)
                .HasColumnType("boolean")
                .HasColumnName("required");
            entity.Property(e => e.SampleConfigDocumentId)
                .HasColumnType("integer")
                .HasColumnName("sampleconfigdocumentid");
            entity.Property(e => e.Status)
                .HasColumnType("integer")
                .HasColumnName("status");
            // Type is the FieldType enum, stored by its number in a NOT NULL integer column; an
            // unset value saves as 0.
            entity.Property(e => e.Type)
                .HasColumnType("integer")
                .HasColumnName("type");
            entity.Property(e => e.UpdatedAt)
                .HasColumnType("timestamp")
                .HasColumnName("updatedat");
            entity.Property(e => e.UpdatedBy)
                .HasMaxLength(1000)
                .HasColumnType("character varying(1000)")
                .HasColumnName("updatedby");
            entity.Property(e => e.UpdatedById)
                .HasColumnType("bigint")
                .HasColumnName("updatedbyid");
        });

        // Runs after every mapping above, so configuration added in another part of this partial
        // class can override them.
        OnModelCreatingPartial(modelBuilder);
    }

    /// <summary>
    /// Declared without a body here; when no other part implements it, C# removes the call above
    /// and it does nothing.
    /// </summary>
    partial void OnModelCreatingPartial(ModelBuilder modelBuilder);
}
