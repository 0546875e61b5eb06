using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ALSAVAN.Ocr.Api.Persistence;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ALSAVAN.Ocr.Api.Migrations
{
    [DbContext(typeof(ALSAVANDbContext))]
    [Migration("20251007095445_addUnitPrice")]
    public partial class addUnitPrice : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "unitprices",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    type = table.Column<byte>(type: "smallint", maxLength: 200, nullable: false),
                    effectivedate = table.Column<DateTime>(type: "timestamp", nullable: false),
                    expirydate = table.Column<DateTime>(type: "timestamp", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    companyid = table.Column<int>(type: "integer", nullable: true),
                    createdat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    createdby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    createdbyid = table.Column<long>(type: "bigint", nullable: true),
                    updatedat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    updatedby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    updatedbyid = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table => table.PrimaryKey("pk_unitprices", x => x.id));

            migrationBuilder.CreateTable(
                name: "unitpriceitems",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    unitpriceid = table.Column<int>(type: "integer", nullable: false),
                    shift = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    shiftstart = table.Column<TimeSpan>(type: "time", nullable: false),
                    shiftend = table.Column<TimeSpan>(type: "time", nullable: false),
                    price = table.Column<long>(type: "bigint", nullable: false),
                    unit = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    companyid = table.Column<int>(type: "integer", nullable: true),
                    createdat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    createdby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    createdbyid = table.Column<long>(type: "bigint", nullable: true),
                    updatedat = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    updatedby = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    updatedbyid = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table => table.PrimaryKey("pk_unitpriceitems", x => x.id));
        }
    }
}
