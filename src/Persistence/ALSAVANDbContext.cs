/*
 * Maps the archive, document, warehouse, attendance, pricing and related entities to a PostgreSQL
 * database through Entity Framework Core and Npgsql. Model building applies a fixed list of entity
 * configurations, then every configuration found in the assembly that holds
 * EntityBaseConfiguration, and finally lowercases all table, column, key, foreign key and index
 * names and stores DateTime columns as timestamp without time zone. Both save overrides stamp
 * CreatedAt and UpdatedAt on tracked entities before anything is written, and the async save runs
 * inside the provider's execution strategy.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence.Configurations;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Configurations;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Reflection;

namespace ALSAVAN.Ocr.Api.Persistence;

public class ALSAVANDbContext : DbContext
{
    public ALSAVANDbContext(DbContextOptions<ALSAVANDbContext> options) : base(options)
    {
        // EnableDynamicJson changes Npgsql's process-wide type mapper so that arbitrary CLR types
        // can be written to json or jsonb columns; it runs again each time a context instance is
        // built.
        NpgsqlConnection.GlobalTypeMapper.EnableDynamicJson();
    }

    public DbSet<SampleConfigDocument> SampleConfigDocuments { get; set; }
    public DbSet<SampleConfigItemDocument> SampleConfigItemDocuments { get; set; }
    public DbSet<HistorySampleConfigDocument> HistorySampleConfigDocuments { get; set; }
    public DbSet<PhysicalWarehouse> PhysicalWarehouses { get; set; }
    public DbSet<PhysicalWarehouseItem> PhysicalWarehouseItems { get; set; }
    public DbSet<Archive> Archives { get; set; }
    public DbSet<ArchivesPermission> ArchivesPermissions { get; set; }
    public DbSet<Document> Documents { get; set; }
    public DbSet<DocumentHistory> DocumentHistories { get; set; }
    public DbSet<LevelNameArchive> LevelNamesArchives { get; set; }
    public DbSet<Attendance> Attendances { get; set; }
    public DbSet<AttendanceItem> AttendanceItems { get; set; }
    public DbSet<UnitPrice> UnitPrices { get; set; }
    public DbSet<UnitPriceItem> UnitPriceItems { get; set; }
    public virtual DbSet<TemplateCode> TemplateCodes { get; set; }
    public DbSet<ArchivalFond> ArchivalFonds { get; set; }
    public DbSet<StorageUnit> StorageUnit { get; set; }
    public DbSet<EndDocument> EndDocuments { get; set; }
    public DbSet<DocumentForm> DocumentForms { get; set; }
    public DbSet<TemplateForm> TemplateForms { get; set; }
    public DbSet<DocumentBox> DocumentBox { get; set; }
    public DbSet<SyncHistory> SyncHistories { get; set; }
    public DbSet<Backup> Backups { get; set; }
    public DbSet<LogExportDocumentExcel> LogExportDocumentExcels { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.ApplyConfiguration(new ArchiveConfiguration());
        modelBuilder.ApplyConfiguration(new ArchivesPermissionConfiguration());
        modelBuilder.ApplyConfiguration(new AttendanceConfiguration());
        modelBuilder.ApplyConfiguration(new AttendanceItemConfiguration());
        modelBuilder.ApplyConfiguration(new UnitPriceConfiguration());
        modelBuilder.ApplyConfiguration(new UnitPriceItemConfiguration());
        modelBuilder.ApplyConfiguration(new DocumentConfiguration());
        modelBuilder.ApplyConfiguration(new DocumentHistoriesConfiguration());
        modelBuilder.ApplyConfiguration(new HistorySampleConfigDocumentConfiguration());
        modelBuilder.ApplyConfiguration(new PhysicalWarehouseConfiguration());
        modelBuilder.ApplyConfiguration(new PhysicalWarehouseItemConfiguration());
        modelBuilder.ApplyConfiguration(new SampleDocumentConfiguration());
        modelBuilder.ApplyConfiguration(new SampleDocumentItemConfiguration());
        modelBuilder.ApplyConfiguration(new LevelNameArchiveConfiguration());
        modelBuilder.ApplyConfiguration(new TemplateCodeConfiguration());
        modelBuilder.ApplyConfiguration(new ArchivalFondConfiguration());
        modelBuilder.ApplyConfiguration(new StorageUnitConfiguration());
        modelBuilder.ApplyConfiguration(new EndDocumentConfiguration());
        modelBuilder.ApplyConfiguration(new DocumentFormConfiguration());
        modelBuilder.ApplyConfiguration(new DocumentBoxConfiguration());
        modelBuilder.ApplyConfiguration(new TemplateFormConfiguration());
        // The DailyWorkReport entities have no DbSet here, so applying their configurations is
        // what adds them to the model.
        modelBuilder.ApplyConfiguration(new DailyWorkReportConfiguration());
        modelBuilder.ApplyConfiguration(new DailyWorkReportItemConfiguration());
        modelBuilder.ApplyConfiguration(new SyncHistoryConfiguration());
        modelBuilder.ApplyConfiguration(new BackupConfiguration());

        // Every IEntityTypeConfiguration in that shared assembly is applied after the explicit
        // list, so any of them that targets an entity already configured above is applied on top
        // of it.
        var assembly = typeof(EntityBaseConfiguration<,>).Assembly;
        modelBuilder.ApplyConfigurationsFromAssembly(assembly);

        // Đổi tên cột về chữ viết thường
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            entity.SetTableName(entity.GetTableName().ToLower());

            foreach (var property in entity.GetProperties())
            {
                property.SetColumnName(property.GetColumnName().ToLower());
                // The code writes local times (DateTime.Now), which Npgsql takes only for
                // timestamp without time zone.
                if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                    property.SetColumnType("timestamp without time zone");
            }

            // Primary and alternate key constraint names get the same lowercasing as tables and
            // columns.
            foreach (var key in entity.GetKeys())
                key.SetName(key.GetName().ToLower());

            foreach (var key in entity.GetForeignKeys())
                key.SetConstraintName(key.GetConstraintName().ToLower());

            // Index names are lowercased here too, so the index names in migrations match the
            // lowercase tables and columns.
            foreach (var index in entity.GetIndexes())
                index.SetDatabaseName(index.GetDatabaseName().ToLower());
        }
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Passing false turns lazy-loading proxies off, so navigation properties are filled only
        // when a query loads them, for example with Include.
        optionsBuilder.UseLazyLoadingProxies(false);
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = new CancellationToken())
    {
        AddAuditUserChange();
        // The execution strategy can replay the whole save when the provider reports a transient
        // failure. The timestamps are set once, before the strategy starts, so a retry writes the
        // same values.
        var strategy = Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            return await base.SaveChangesAsync(cancellationToken);
        });
    }

    /// <summary>
    /// The synchronous save stamps timestamps the same way but calls the base save directly,
    /// outside the execution strategy.
    /// </summary>
    public override int SaveChanges()
    {
        AddAuditUserChange();
        return base.SaveChanges();
    }

    /// <summary>
    /// Sets the audit timestamps on tracked entities and must run before the base save, or the new
    /// values would not be written. Entries&lt;T&gt; matches only entities assignable to that
    /// closed generic type, so the int, Guid and long key variants of BaseEntity each need their
    /// own pass; an entity on any other base gets no stamps. An added entity gets CreatedAt and
    /// UpdatedAt from two separate DateTime.Now calls, which can differ by a few ticks. A modified
    /// entity gets only a new UpdatedAt, and deleted or unchanged entries are left alone.
    /// </summary>
    private void AddAuditUserChange()
    {
        var entityIntEntries = ChangeTracker.Entries<BaseEntity<int>>();
        foreach (var entityEntry in entityIntEntries)
        {
            switch (entityEntry.State)
            {
                case EntityState.Added:
                    entityEntry.Entity.CreatedAt = DateTime.Now;
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
                case EntityState.Modified:
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
            }
        }

        var entityGuidEntries = ChangeTracker.Entries<BaseEntity<Guid>>();
        foreach (var entityEntry in entityGuidEntries)
        {
            switch (entityEntry.State)
            {
                case EntityState.Added:
                    entityEntry.Entity.CreatedAt = DateTime.Now;
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
                case EntityState.Modified:
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
            }
        }

        var entityLongEntries = ChangeTracker.Entries<BaseEntity<long>>();
        foreach (var entityEntry in entityLongEntries)
        {
            switch (entityEntry.State)
            {
                case EntityState.Added:
                    entityEntry.Entity.CreatedAt = DateTime.Now;
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
                case EntityState.Modified:
                    entityEntry.Entity.UpdatedAt = DateTime.Now;
                    break;
            }
        }
    }
}
