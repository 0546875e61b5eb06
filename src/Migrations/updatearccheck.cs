/*
 * Registers an EF Core migration for ALSAVANDbContext whose Up and Down bodies issue no schema
 * operations, so applying or reverting it only adds or removes its entry in the migrations history
 * table. BuildTargetModel describes the whole model as it stands after this migration: nine
 * entities, each with its table, named primary key, lowercase column names, PostgreSQL column
 * types, length limits, required flags and database defaults. EF Core compares the model built by
 * the context against this snapshot when the next migration is generated, so any difference
 * between the two becomes that migration's schema changes.
 */
using System;
using System.Collections.Generic;
using ALSAVAN.Ocr.Api.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ALSAVAN.Ocr.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ALSAVANDbContext))]
    [Migration("20250625085750_update-arc-check")]
    public class updatearccheck : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The annotations record which EF Core release built the snapshot and PostgreSQL's
            // 63-character identifier limit, which EF uses to shorten generated constraint and
            // index names that would otherwise run longer.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity-by-default the strategy for integer keys across the model: PostgreSQL
            // assigns the next value when an insert supplies none, yet still accepts an explicit
            // value.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Entities are named by full type-name strings, not CLR types, so this snapshot keeps
            // working even if the entity classes no longer match it.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.Archive", b =>
                {
                    // Generated on add: EF treats an Id of 0 as unset, leaves it out of the INSERT
                    // and reads back the value the identity column assigned.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    // Sets identity-by-default on this column; the int keys of Document,
                    // PhysicalWarehouse and SampleConfigDocument get the same call, while the five
                    // Guid keys get none.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // An int? gives a nullable integer column; CompanyId appears in this form on
                    // all nine entities.
                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    // ConfigParamId is bigint, the same as on documents, so values beyond the int
                    // range still fit.
                    b.Property<long?>("ConfigParamId")
                        .HasColumnType("bigint")
                        .HasColumnName("configparamid");

                    // A non-nullable DateTime makes createdat NOT NULL; the plain timestamp type
                    // stores no time zone, so values read back come with DateTimeKind Unspecified.
                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    // Bounded by HasMaxLength and varchar(1000): PostgreSQL rejects a longer
                    // string on save rather than cutting it, unless the surplus characters are all
                    // spaces, which it trims.
                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<int?>("DataStoredOn")
                        .HasColumnType("integer")
                        .HasColumnName("datastoredon");

                    // A nullable bool gives three states in the column, true, false and NULL; a
                    // null property is saved as NULL, not false.
                    b.Property<bool?>("IsArc")
                        .HasColumnType("boolean")
                        .HasColumnName("isarc");

                    b.Property<bool?>("IsCheck1")
                        .HasColumnType("boolean")
                        .HasColumnName("ischeck1");

                    b.Property<bool?>("IsCheck2")
                        .HasColumnType("boolean")
                        .HasColumnName("ischeck2");

                    // IsChildren is a non-nullable bool, so the column is NOT NULL with no default
                    // and a new Archive saves false unless the flag is set.
                    b.Property<bool>("IsChildren")
                        .HasColumnType("boolean")
                        .HasColumnName("ischildren");

                    // Level defaults to 1 in the database and is generated on add, so EF leaves a
                    // CLR default out of the INSERT: a new Archive with Level 0 is stored as 1,
                    // while Level 2 is written as 2.
                    b.Property<int>("Level")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("level")
                        .HasDefaultValue(1);

                    // Name is NOT NULL and at most 250 characters; EF does not check either before
                    // saving, so a null or 251-character Name fails in the database.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("name");

                    b.Property<string>("Note")
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("note");

                    // NumberFile, NumberFileCheck and NumberFileOcr are independent nullable
                    // integers; the model holds no rule linking their values.
                    b.Property<int?>("NumberFile")
                        .HasColumnType("integer")
                        .HasColumnName("numberfile");

                    b.Property<int?>("NumberFileCheck")
                        .HasColumnType("integer")
                        .HasColumnName("numberfilecheck");

                    b.Property<int?>("NumberFileOcr")
                        .HasColumnType("integer")
                        .HasColumnName("numberfileocr");

                    // NumberPage is bigint here but integer on documents: a value above
                    // 2,147,483,647 fits archives but would overflow an int if moved into a
                    // Document.
                    b.Property<long?>("NumberPage")
                        .HasColumnType("bigint")
                        .HasColumnName("numberpage");

                    // ParentId is nullable, yet generated on add with default 0, so a null
                    // ParentId is left out of the INSERT and the row gets 0; an explicit 7 is
                    // stored as 7. Only a later update can write NULL.
                    b.Property<int?>("ParentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("parentid")
                        .HasDefaultValue(0);

                    // Password has the same 250-character bound as Name and Note but, unlike Name,
                    // may be NULL.
                    b.Property<string>("Password")
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("password");

                    // List<long> maps to a native PostgreSQL bigint[] array; the column accepts
                    // NULL, which is distinct from an empty list, saved as an empty array.
                    b.Property<List<long>>("PermissionUserId")
                        .HasColumnType("bigint[]")
                        .HasColumnName("permissionuserid");

                    // Holds an optional int, the key type of PhysicalWarehouse; no relationship is
                    // declared, so the database does not check that the warehouse exists.
                    b.Property<int?>("PhysicalWareHouseId")
                        .HasColumnType("integer")
                        .HasColumnName("physicalwarehouseid");

                    // Status is NOT NULL with no default on archives; levelnamesarchives,
                    // physicalwarehouses and physicalwarehouseitems instead default it to 1.
                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    // Neither CreatedAt nor UpdatedAt has a database default, so whatever DateTime
                    // the entity holds at save time is written, DateTime.MinValue included.
                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    // Names the primary key constraint pk_archives; the context uses the same
                    // name, so the next migration sees no rename.
                    b.HasKey("Id")
                        .HasName("pk_archives");

                    // A null schema leaves the table in the connection's default schema.
                    b.ToTable("archives", (string)null);
                });

            // ArchivesPermission has a Guid key with no identity call; EF Core generates the Guid
            // on the client when Id is still Guid.Empty.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.ArchivesPermission", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // ArchiveId is a NOT NULL integer holding an Archive key; no foreign key is
                    // declared, so the database neither checks it nor cascades deletes.
                    b.Property<int>("ArchiveId")
                        .HasColumnType("integer")
                        .HasColumnName("archiveid");

                    // ArchivePermission and DocumentPermissionsInArchive each allow 20 characters;
                    // a longer value fails on save.
                    b.Property<string>("ArchivePermission")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("archivepermission");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<string>("DocumentPermissionsInArchive")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)")
                        .HasColumnName("documentpermissionsinarchive");

                    b.Property<int?>("DocumentUserType")
                        .HasColumnType("integer")
                        .HasColumnName("documentusertype");

                    // PermissionType is NOT NULL with no default, so an unset value saves as 0,
                    // while DocumentUserType above may be NULL.
                    b.Property<int>("PermissionType")
                        .HasColumnType("integer")
                        .HasColumnName("permissiontype");

                    // PermissionTypeId is required: NULL is rejected by the database, but an empty
                    // list is accepted and stored as an empty array.
                    b.Property<List<long>>("PermissionTypeId")
                        .IsRequired()
                        .HasColumnType("bigint[]")
                        .HasColumnName("permissiontypeid");

                    b.Property<List<long>>("PermissionUserId")
                        .HasColumnType("bigint[]")
                        .HasColumnName("permissionuserid");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_archivespermissions");

                    b.ToTable("archivespermissions", (string)null);
                });

            // Document follows Archive's pattern: an int identity key plus the CompanyId, Status,
            // Created and Updated columns that every entity in this snapshot has.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.Document", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int?>("CheckStatus")
                        .HasColumnType("integer")
                        .HasColumnName("checkstatus");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<long?>("ConfigParamId")
                        .HasColumnType("bigint")
                        .HasColumnName("configparamid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    // DateCheck1 and DateCheck2 are nullable timestamps, so a document without a
                    // recorded date keeps NULL rather than a placeholder value.
                    b.Property<DateTime?>("DateCheck1")
                        .HasColumnType("timestamp")
                        .HasColumnName("datecheck1");

                    b.Property<DateTime?>("DateCheck2")
                        .HasColumnType("timestamp")
                        .HasColumnName("datecheck2");

                    b.Property<string>("FileName")
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("filename");

                    // FolderId is a nullable integer with no declared relationship.
                    b.Property<int?>("FolderId")
                        .HasColumnType("integer")
                        .HasColumnName("folderid");

                    // IsCheckFirst and IsCheckSecond are separate nullable booleans; nothing in
                    // the model ties them to DateCheck1, DateCheck2 or CheckStatus.
                    b.Property<bool?>("IsCheckFirst")
                        .HasColumnType("boolean")
                        .HasColumnName("ischeckfirst");

                    b.Property<bool?>("IsCheckSecond")
                        .HasColumnType("boolean")
                        .HasColumnName("ischecksecond");

                    // JsonContent, JsonGeneralData and JsonOlData are plain text rather than
                    // jsonb, so PostgreSQL accepts any string without checking that it parses as
                    // JSON.
                    b.Property<string>("JsonContent")
                        .HasColumnType("text")
                        .HasColumnName("jsoncontent");

                    b.Property<string>("JsonGeneralData")
                        .HasColumnType("text")
                        .HasColumnName("jsongeneraldata");

                    b.Property<string>("JsonOlData")
                        .HasColumnType("text")
                        .HasColumnName("jsonoldata");

                    b.Property<int?>("NumberPage")
                        .HasColumnType("integer")
                        .HasColumnName("numberpage");

                    // A numeric with no precision or scale keeps the value exactly: an
                    // OcrPercentage of 97.125 is stored with all three decimals.
                    b.Property<decimal?>("OcrPercentage")
                        .HasColumnType("numeric")
                        .HasColumnName("ocrpercentage");

                    // ocrstatus is a nullable integer; an enum written here is stored by its
                    // number, so renumbering enum members would change the meaning of saved rows.
                    b.Property<int?>("OcrStatus")
                        .HasColumnType("integer")
                        .HasColumnName("ocrstatus");

                    // Path, like FileName, is capped at 250 characters, so a longer path is
                    // rejected on save rather than shortened.
                    b.Property<string>("Path")
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("path");

                    b.Property<int?>("PhysicalWarehouseId")
                        .HasColumnType("integer")
                        .HasColumnName("physicalwarehouseid");

                    // A nullable int matching SampleConfigDocument's int key; no foreign key is
                    // declared here either.
                    b.Property<int?>("SampleConfigDocumentId")
                        .HasColumnType("integer")
                        .HasColumnName("sampleconfigdocumentid");

                    // decimal(18,2) keeps two decimals and at most 16 digits before the point: a
                    // Size of 1024.567 is stored as 1024.57, and 10^16 or more fails on save.
                    b.Property<decimal?>("Size")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("size");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    // UserCheck1 and UserCheck2 are bigint ids, while UserCheckBy1 and
                    // UserCheckBy2 are strings up to 1000 characters; each column is written
                    // independently.
                    b.Property<long?>("UserCheck1")
                        .HasColumnType("bigint")
                        .HasColumnName("usercheck1");

                    b.Property<string>("UserCheckBy1")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("usercheckby1");

                    b.Property<long?>("UserCheck2")
                        .HasColumnType("bigint")
                        .HasColumnName("usercheck2");

                    b.Property<string>("UserCheckBy2")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("usercheckby2");

                    b.HasKey("Id")
                        .HasName("pk_documents");

                    b.ToTable("documents", (string)null);
                });

            // Guid key; unlike the nullable sampleconfigdocumentid on documents and
            // sampleconfigitemdocuments, this table's SampleConfigDocumentId is NOT NULL.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.HistorySampleConfigDocument", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    // ConfigJson is varchar(5000), not text, so a configuration longer than 5000
                    // characters cannot be saved in this table.
                    b.Property<string>("ConfigJson")
                        .HasMaxLength(5000)
                        .HasColumnType("character varying(5000)")
                        .HasColumnName("configjson");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    // A non-nullable int: an unset SampleConfigDocumentId saves as 0 rather than
                    // failing.
                    b.Property<int>("SampleConfigDocumentId")
                        .HasColumnType("integer")
                        .HasColumnName("sampleconfigdocumentid");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_historysampleconfigdocuments");

                    b.ToTable("historysampleconfigdocuments", (string)null);
                });

            // LevelNameArchive stores every string as unbounded text, including CreatedBy and
            // UpdatedBy, which are varchar(1000) on six of the other tables.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.LevelNameArchive", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Code and HeaderName are NOT NULL but have no length bound; an empty string
                    // is accepted, only NULL is rejected.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("text")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<string>("HeaderName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("headername");

                    // Level is NOT NULL without a default, so an unset Level saves as 0, unlike
                    // archives.level, which defaults to 1.
                    b.Property<int>("Level")
                        .HasColumnType("integer")
                        .HasColumnName("level");

                    // Status defaults to 1 and is generated on add: a new row still holding 0 is
                    // inserted with 1, while an explicit 2 is kept; storing 0 needs a later
                    // update.
                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("status")
                        .HasDefaultValue(1);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("text")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_levelnamesarchives");

                    // This ToTable call omits the schema argument; the table still lands in the
                    // default schema, as with the null schema above.
                    b.ToTable("levelnamesarchives");
                });

            // PhysicalWarehouse's int key is the type held by the physicalwarehouseid columns on
            // archives, documents and physicalwarehouseitems, though no foreign key links them.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.PhysicalWarehouse", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("Address")
                        .HasColumnType("text")
                        .HasColumnName("address");

                    // Code and Name are required text; Address and Img are optional text and may
                    // be NULL.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("text")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<string>("Img")
                        .HasColumnType("text")
                        .HasColumnName("img");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    // Same default as levelnamesarchives: a new warehouse saved with Status 0 is
                    // stored with 1.
                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("status")
                        .HasDefaultValue(1);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("text")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_physicalwarehouses");

                    b.ToTable("physicalwarehouses");
                });

            // PhysicalWarehouseItem has a Guid key; its ParentId is a nullable uuid, the same type
            // as this key, with no default, so a null ParentId stays NULL, unlike
            // archives.parentid.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.PhysicalWarehouseItem", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("text")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<Guid?>("ParentId")
                        .HasColumnType("uuid")
                        .HasColumnName("parentid");

                    b.Property<int?>("PhysicalWarehouseId")
                        .HasColumnType("integer")
                        .HasColumnName("physicalwarehouseid");

                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("status")
                        .HasDefaultValue(1);

                    // TypeLocation is a nullable integer: a null enum stays NULL and a set one is
                    // stored by its number.
                    b.Property<int?>("TypeLocation")
                        .HasColumnType("integer")
                        .HasColumnName("typelocation");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("text")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_physicalwarehouseitems");

                    b.ToTable("physicalwarehouseitems");
                });

            // SampleConfigDocument has an int identity key; Name, FileName and TemplatePath are
            // NOT NULL and each capped at 250 characters.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.SampleConfigDocument", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("filename");

                    b.Property<bool?>("IsConfirm")
                        .IsRequired()
                        .HasColumnType("boolean")
                        .HasColumnName("isconfirm");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("name");

                    b.Property<string>("Note")
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("note");

                    // ReasonChange allows 500 characters, twice the 250 of Note on this table.
                    b.Property<string>("ReasonChange")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)")
                        .HasColumnName("reasonchange");

                    // SampleConfigDocumentStatus and Status are separate NOT NULL integer columns
                    // without defaults; each saves 0 when unset.
                    b.Property<int>("SampleConfigDocumentStatus")
                        .HasColumnType("integer")
                        .HasColumnName("sampleconfigdocumentstatus");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<string>("TemplatePath")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("templatepath");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_sampleconfigdocuments");

                    b.ToTable("sampleconfigdocuments", (string)null);
                });

            // SampleConfigItemDocument has a Guid key; Code and Name are required at 250
            // characters, and Note allows 1000, four times the Note bound on archives and
            // sampleconfigdocuments.
            modelBuilder.Entity("ALSAVAN.Ocr.Api.Entities.SampleConfigItemDocument", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("code");

                    b.Property<int?>("CompanyId")
                        .HasColumnType("integer")
                        .HasColumnName("companyid");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("createdat");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("createdby");

                    b.Property<long?>("CreatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("createdbyid");

                    b.Property<Guid?>("GroupId")
                        .HasColumnType("uuid")
                        .HasColumnName("groupid");

                    // IsSearch and Required are NOT NULL booleans with no database default, so the
                    // value the entity holds, true from its initializers unless changed, is what
                    // gets written.
                    b.Property<bool>("IsSearch")
                        .HasColumnType("boolean")
                        .HasColumnName("issearch");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("character varying(250)")
                        .HasColumnName("name");

                    b.Property<string>("Note")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("note");

                    // The column is named order, a reserved SQL word; EF's Npgsql provider quotes
                    // identifiers in the SQL it generates, but hand-written SQL must write it in
                    // double quotes.
                    b.Property<int?>("Order")
                        .HasColumnType("integer")
                        .HasColumnName("order");

                    b.Property<bool>("Required")
                        .HasColumnType("boolean")
                        .HasColumnName("required");

                    b.Property<int?>("SampleConfigDocumentId")
                        .HasColumnType("integer")
                        .HasColumnName("sampleconfigdocumentid");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    // Type here is NOT NULL, unlike the nullable type columns on documents and
                    // sampleconfigdocuments; an unset value saves as 0.
                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp")
                        .HasColumnName("updatedat");

                    b.Property<string>("UpdatedBy")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)")
                        .HasColumnName("updatedby");

                    b.Property<long?>("UpdatedById")
                        .HasColumnType("bigint")
                        .HasColumnName("updatedbyid");

                    b.HasKey("Id")
                        .HasName("pk_sampleconfigitemdocuments");

                    b.ToTable("sampleconfigitemdocuments", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
