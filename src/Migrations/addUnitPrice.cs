using ALSAVAN.Shared.Common.Tenants;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ALSAVAN.Ocr.Api.Persistence;

#nullable disable

namespace ALSAVAN.Ocr.Api.Migrations
{
    [DbContext(typeof(ALSAVANDbContext))]
    [Migration("20251007095445_addUnitPrice")]
    public partial class addUnitPrice : Migration
    {
    }
}
