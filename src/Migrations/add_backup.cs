/*
 * Entity Framework Core migration for PostgreSQL through the Npgsql provider that creates a single
 * table named backup and removes it again. Up defines columns for an execution date, free-text
 * status fields, a file location and extension, a set of non-null boolean flags, a status integer,
 * an optional company id and audit columns. Down reverses Up by dropping the same table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ALSAVAN.Ocr.Api.Migrations
{
    /// <inheritdoc />
    public partial class add_backup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The id column uses identity by default, so PostgreSQL generates the key when an
            // insert omits it but still accepts an explicitly supplied value. The text columns are
            // nullable while every boolean and timestamp is non-null, so inserts must supply those
            // values. createdby and updatedby are capped at 1000 characters and longer strings are
            // rejected. No foreign key is declared here for companyid.
            migrationBuilder.CreateTable(
                name: "backup",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    executiondate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    backupstatus = table.Column<string>(type: "text", nullable: true),
                    clearstatus = table.Column<string>(type: "text", nullable: true),
                    filelocation = table.Column<string>(type: "text", nullable: true),
                    fileextension = table.Column<string>(type: "text", nullable: true),
                    isbackupminio = table.Column<bool>(type: "boolean", nullable: false),
                    isbackupdatabase = table.Column<bool>(type: "boolean", nullable: false),
                    isclearminio = table.Column<bool>(type: "boolean", nullable: false),
                    iscleartemplateform = table.Column<bool>(type: "boolean", nullable: false),
                    isclearemployee = table.Column<bool>(type: "boolean", nullable: false),
                    isclearcl = table.Column<bool>(type: "boolean", nullable: false),
                    isclearsh = table.Column<bool>(type: "boolean", nullable: false),
                    isclearattendance = table.Column<bool>(type: "boolean", nullable: false),
                    isclearfunctionrole = table.Column<bool>(type: "boolean", nullable: false),
                    iscleardepartment = table.Column<bool>(type: "boolean", nullable: false),
                    isclearposition = table.Column<bool>(type: "boolean", nullable: false),
                    isclearphysicalwarehouse = table.Column<bool>(type: "boolean", nullable: false),
                    isclearunitprice = table.Column<bool>(type: "boolean", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    companyid = table.Column<int>(type: "integer", nullable: true),
                    createdat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    createdby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    createdbyid = table.Column<long>(type: "bigint", nullable: true),
                    updatedat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    updatedby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    updatedbyid = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table => table.PrimaryKey("pk_backup", x => x.id));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored row, so rolling back this migration loses
            // all data in it.
            migrationBuilder.DropTable(
                name: "backup");
        }
    }
}
