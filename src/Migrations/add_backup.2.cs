using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ALSAVAN.Ocr.Api.Migrations
{
    /// <inheritdoc />
    public partial class add_backup : Migration
    {
    }
}
