using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ALSAVAN.Ocr.Api.Migrations
{
    /// <inheritdoc />
    public partial class add_backup : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the backup table and every row in it; nothing is preserved.
            migrationBuilder.DropTable(
                name: "backup");
        }
    }
}
