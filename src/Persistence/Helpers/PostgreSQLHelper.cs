/*
 * Runs PostgreSQL connection checks, catalog queries and schema changes through an EF Core
 * DbContext. The query methods read information_schema or pg_catalog, passing the lowercased table
 * name as a parameter. Their rows map into the three small result classes at the end by matching
 * column aliases. The change methods build DDL text from their arguments, lowercasing table and
 * column names, and run it with ExecuteSqlRaw, so each statement takes effect at once, outside
 * SaveChanges. Index and constraint names are rebuilt from the table and column arguments, so a
 * drop call needs the same names as the matching add call.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers;

public static class PostgreSQLHelper
{
    /// <summary>
    /// Tạo connection string cho PostgreSQL
    /// </summary>
    public static string BuildConnectionString(string host, string database,
        string username, string password, int port = 5432)
    {
        // Joins the values into keyword=value pairs; for example host h, database d, user u,
        // password p gives "Host=h;Database=d;Username=u;Password=p;Port=5432".
        return $"Host={host};Database={database};Username={username};Password={password};Port={port}";
    }

    /// <summary>
    /// Kiểm tra kết nối
    /// </summary>
    public static bool TestConnection(string connectionString)
    {
        try
        {
            // Opens a real connection. Any failure, whether a malformed string, an unreachable
            // server or rejected credentials, returns false and discards the error. The using
            // declaration closes the connection afterwards.
            using var connection = new Npgsql.NpgsqlConnection(connectionString);
            connection.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lấy danh sách tables
    /// </summary>
    public static List<string> GetTables(Microsoft.EntityFrameworkCore.DbContext context)
    {
        // information_schema.tables also lists views, so view names appear here alongside base
        // tables.
        return context.Database
            .SqlQueryRaw<string>(
                "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'")
            .ToList();
    }

    /// <summary>
    /// Lấy schema của table
    /// </summary>
    public static List<TableColumnInfo> GetTableColumns(
        Microsoft.EntityFrameworkCore.DbContext context, string tableName)
    {
        // The {0} placeholder is sent as a parameter. Rows come back in column order, and
        // is_nullable is the text YES or NO, which is why IsNullable is a string.
        return context.Database
            .SqlQueryRaw<TableColumnInfo>(
                @"SELECT 
                    column_name as ColumnName,
                    data_type as DataType,
                    is_nullable as IsNullable,
                    column_default as DefaultValue
                FROM information_schema.columns 
                WHERE table_name = {0}
                ORDER BY ordinal_position", tableName.ToLower())
            .ToList();
    }

    /// <summary>
    /// Tạo index
    /// </summary>
    public static void CreateIndex(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName, bool isUnique = false)
    {
        // The index name is idx_{table}_{column}. When isUnique is false this emits "CREATE
        // INDEX", which is still valid. Because of IF NOT EXISTS, an index that already has this
        // name is left unchanged, even if its definition differs.
        var indexName = $"idx_{tableName}_{columnName}";
        var unique = isUnique ? "UNIQUE" : "";
        context.Database.ExecuteSqlRaw(
            $"CREATE {unique} INDEX IF NOT EXISTS {indexName} ON {tableName.ToLower()} ({columnName.ToLower()})");
    }

    /// <summary>
    /// Xóa index
    /// </summary>
    public static void DropIndex(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        var indexName = $"idx_{tableName}_{columnName}";
        // Recomputes the same name as CreateIndex. If no index has that name, IF EXISTS makes the
        // call a no-op.
        context.Database.ExecuteSqlRaw($"DROP INDEX IF EXISTS {indexName}");
    }

    /// <summary>
    /// Thêm cột vào bảng
    /// </summary>
    public static void AddColumn(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName, string dataType,
        string defaultValue = null)
    {
        // defaultValue is inserted as SQL text exactly as given, so a string default must carry
        // its own quotes, for example "'n/a'", while a number such as "0" needs none. A null
        // defaultValue leaves out the DEFAULT clause. An existing column with this name is left
        // unchanged, whatever its type.
        var defaultExpr = defaultValue != null ? $"DEFAULT {defaultValue}" : "";
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ADD COLUMN IF NOT EXISTS {columnName.ToLower()} {dataType} {defaultExpr}");
    }

    /// <summary>
    /// Xóa cột khỏi bảng
    /// </summary>
    public static void DropColumn(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} DROP COLUMN IF EXISTS {columnName.ToLower()}");
    }

    /// <summary>
    /// Thay đổi kiểu dữ liệu của cột
    /// </summary>
    public static void AlterColumnType(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName, string newDataType)
    {
        // No USING clause is given, so PostgreSQL rejects the change when the old type has no
        // automatic cast to the new one.
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ALTER COLUMN {columnName.ToLower()} TYPE {newDataType}");
    }

    /// <summary>
    /// Thêm NOT NULL constraint
    /// </summary>
    public static void AddNotNullConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        // PostgreSQL rejects SET NOT NULL while any existing row holds NULL in the column.
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ALTER COLUMN {columnName.ToLower()} SET NOT NULL");
    }

    /// <summary>
    /// Xóa NOT NULL constraint
    /// </summary>
    public static void DropNotNullConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ALTER COLUMN {columnName.ToLower()} DROP NOT NULL");
    }

    /// <summary>
    /// Thêm UNIQUE constraint
    /// </summary>
    public static void AddUniqueConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        // There is no IF NOT EXISTS here, so a second call with the same names fails, and so does
        // a column that already holds duplicate values.
        var constraintName = $"uq_{tableName}_{columnName}";
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ADD CONSTRAINT {constraintName} UNIQUE ({columnName.ToLower()})");
    }

    /// <summary>
    /// Xóa UNIQUE constraint
    /// </summary>
    public static void DropUniqueConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        var constraintName = $"uq_{tableName}_{columnName}";
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} DROP CONSTRAINT IF EXISTS {constraintName}");
    }

    /// <summary>
    /// Thêm CHECK constraint
    /// </summary>
    public static void AddCheckConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName, string checkExpression)
    {
        var constraintName = $"chk_{tableName}_{columnName}";
        // checkExpression is inserted as SQL, for example "level >= 1". Every existing row must
        // satisfy it or the ALTER fails.
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} ADD CONSTRAINT {constraintName} CHECK ({checkExpression})");
    }

    /// <summary>
    /// Xóa CHECK constraint
    /// </summary>
    public static void DropCheckConstraint(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName)
    {
        var constraintName = $"chk_{tableName}_{columnName}";
        context.Database.ExecuteSqlRaw(
            $"ALTER TABLE {tableName.ToLower()} DROP CONSTRAINT IF EXISTS {constraintName}");
    }

    /// <summary>
    /// Thêm COMMENT vào bảng
    /// </summary>
    public static void AddTableComment(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string comment)
    {
        // Single quotes are doubled so the comment stays one SQL literal: it's becomes 'it''s'.
        context.Database.ExecuteSqlRaw(
            $"COMMENT ON TABLE {tableName.ToLower()} IS '{comment.Replace("'", "''")}'");
    }

    /// <summary>
    /// Thêm COMMENT vào cột
    /// </summary>
    public static void AddColumnComment(
        Microsoft.EntityFrameworkCore.DbContext context,
        string tableName, string columnName, string comment)
    {
        // The column is addressed as table.column, with both names lowercased.
        context.Database.ExecuteSqlRaw(
            $"COMMENT ON COLUMN {tableName.ToLower()}.{columnName.ToLower()} IS '{comment.Replace("'", "''")}'");
    }

    /// <summary>
    /// Lấy danh sách indexes của một table
    /// </summary>
    public static List<TableIndexInfo> GetTableIndexes(
        Microsoft.EntityFrameworkCore.DbContext context, string tableName)
    {
        // Joining pg_attribute on indkey gives one row per indexed column, so a two-column index
        // yields two rows with the same IndexName. The filter is on relname only, so a same-named
        // table in another schema is included.
        return context.Database
            .SqlQueryRaw<TableIndexInfo>(
                @"SELECT
                    i.relname as IndexName,
                    a.attname as ColumnName,
                    ix.indisunique as IsUnique
                FROM pg_class t
                JOIN pg_index ix ON t.oid = ix.indrelid
                JOIN pg_class i ON i.oid = ix.indexrelid
                JOIN pg_attribute a ON a.attrelid = t.oid
                WHERE t.relname = {0} AND a.attnum = ANY(ix.indkey)
                ORDER BY i.relname", tableName.ToLower())
            .ToList();
    }

    /// <summary>
    /// Lấy danh sách constraints của một table
    /// </summary>
    public static List<TableConstraintInfo> GetTableConstraints(
        Microsoft.EntityFrameworkCore.DbContext context, string tableName)
    {
        // key_column_usage lists only key columns (primary key, unique, foreign key), so CHECK
        // constraints do not appear here. A multi-column key yields one row per column.
        return context.Database
            .SqlQueryRaw<TableConstraintInfo>(
                @"SELECT
                    tc.constraint_name as ConstraintName,
                    tc.constraint_type as ConstraintType,
                    kcu.column_name as ColumnName
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu
                    ON tc.constraint_name = kcu.constraint_name
                WHERE tc.table_name = {0}", tableName.ToLower())
            .ToList();
    }
}

/// <summary>
/// The property names match the SQL aliases, which is how SqlQueryRaw maps each column to them.
/// DefaultValue is null for a column that has no default.
/// </summary>
public class TableColumnInfo
{
    public string ColumnName { get; set; }
    public string DataType { get; set; }
    public string IsNullable { get; set; }
    public string DefaultValue { get; set; }
}

public class TableIndexInfo
{
    public string IndexName { get; set; }
    public string ColumnName { get; set; }
    /// <summary>
    /// Carries pg_index.indisunique, a boolean that is also true for the index behind a primary
    /// key.
    /// </summary>
    public bool IsUnique { get; set; }
}
public class TableConstraintInfo
{
    public string ConstraintName { get; set; }
    /// <summary>
    /// Holds the constraint kind as text, for example PRIMARY KEY, UNIQUE or FOREIGN KEY.
    /// </summary>
    public string ConstraintType { get; set; }
    public string ColumnName { get; set; }
}
