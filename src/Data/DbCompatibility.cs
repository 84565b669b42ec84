/*
 * Hides the differences between SQLite and PostgreSQL behind static helpers. Each helper picks its
 * SQL dialect by checking whether the connection is an NpgsqlConnection; any other connection is
 * treated as SQLite. Callers pass an open connection they own, and each helper creates, runs and
 * disposes its own command. AddColumnIfMissing reads the existing columns through GetColumnNames
 * before it issues an ALTER TABLE, and parameters are built through CreateParam.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Npgsql;
using Microsoft.Data.Sqlite;

namespace ElroVio.Data;

/// <summary>
/// SQLite ve PostgreSQL (NpgsqlConnection) tek soyutlama; birebir dizüstü / bulut senaryosu için.
/// </summary>
public static class DbCompatibility
{
    public static bool IsPostgreSql(DbConnection connection) => connection is NpgsqlConnection;

    /// <summary>
    /// Returns true only for a SqliteException with error code 19 or a PostgresException with SQL
    /// state 23505; any other exception gives false, and inner exceptions are not examined.
    /// </summary>
    public static bool IsUniqueConstraint(Exception ex)
    {
        if (ex is SqliteException s && s.SqliteErrorCode == 19)
            return true;

        if (ex is PostgresException p && p.SqlState == "23505")
            return true;

        return false;
    }

    /// <summary>
    /// SQLite leaves foreign key enforcement off on each new connection, so this must run on every
    /// opened connection; on other connections it does nothing.
    /// </summary>
    public static void EnableForeignKeysIfSqlite(DbConnection conn)
    {
        if (conn is not SqliteConnection)
            return;
        using var c = conn.CreateCommand();
        c.CommandText = "PRAGMA foreign_keys=ON";
        _ = c.ExecuteNonQuery();
    }

    /// <summary>PostgreSQL ve SQLite'te ayar (settings) upsert; aynı anlamda.</summary>
    public static void UpsertSetting(DbConnection conn, string key, string? value)
    {
        using var c = conn.CreateCommand();
        // ON CONFLICT (key) needs a unique constraint on settings.key, while SQLite's INSERT OR
        // REPLACE replaces the conflicting row rather than updating it in place.
        if (IsPostgreSql(conn))
        {
            c.CommandText = "INSERT INTO settings (key, value) VALUES (@key, @value) " +
                            "ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value";
        }
        else
        {
            c.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES (@key, @value)";
        }
        _ = c.Parameters.Add(CreateParam(c, "@key", key));
        _ = c.Parameters.Add(CreateParam(c, "@value", value ?? (object)DBNull.Value));
        _ = c.ExecuteNonQuery();
    }

    /// <summary>En son eklenen satır id'si (INSERT ... RETURNING id kullanılamadığı durumlar için).</summary>
    public static long GetLastInsertRowId(DbConnection conn, DbTransaction? tx = null)
    {
        using var c = conn.CreateCommand();
        // Pass the open transaction when the insert ran inside one, so this query executes in it
        // too.
        c.Transaction = tx;
        c.CommandText = IsPostgreSql(conn) ? "SELECT lastval();" : "SELECT last_insert_rowid();";
        var o = c.ExecuteScalar();
        return o is null ? 0 : Convert.ToInt64(o);
    }

    /// <summary>Cari kodu: SQLite birleştirme ve printf(); PostgreSQL LPAD.</summary>
    public static string CariKoduUpdateSql(DbConnection conn)
        => IsPostgreSql(conn)
            ? "UPDATE cariler SET cari_kodu = 'CARI' || LPAD(id::text, 4, '0') WHERE id = @id"
            : "UPDATE cariler SET cari_kodu = 'CARI' || printf('%04d', id) WHERE id = @id";

    /// <summary>
    /// Collects column names in a case-insensitive set; PostgreSQL is searched only in the public
    /// schema, and an unknown table yields an empty set.
    /// </summary>
    public static HashSet<string> GetColumnNames(DbConnection conn, string table)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (IsPostgreSql(conn))
        {
            using var c = conn.CreateCommand();
            c.CommandText =
                "SELECT column_name FROM information_schema.columns WHERE table_schema = 'public' AND table_name = @t";
            _ = c.Parameters.Add(CreateParam(c, "@t", table));
            using var r = c.ExecuteReader();
            while (r.Read()) set.Add(r.GetString(0));
            return set;
        }

        using var s = conn.CreateCommand();
        s.CommandText = "SELECT name FROM pragma_table_info(@t)";
        _ = s.Parameters.Add(CreateParam(s, "@t", table));
        using var rdr = s.ExecuteReader();
        while (rdr.Read()) set.Add(rdr.GetString(0));
        return set;
    }

    public static void AddColumnIfMissing(DbConnection conn, string table, string column, string sqliteDefinition,
        string postgresDefinition)
    {
        // Because the set ignores case, a request for "Name" is skipped when "name" already
        // exists.
        var cols = GetColumnNames(conn, table);
        if (cols.Contains(column))
            return;

        // Table and column names go into the DDL text directly because they cannot be parameters,
        // so a name that fails IsIdentifier makes the method return without changing anything.
        if (!IsIdentifier(table) || !IsIdentifier(column))
            return;

        using var c = conn.CreateCommand();
        c.CommandText =
            $"ALTER TABLE {table} ADD COLUMN {column} {(IsPostgreSql(conn) ? postgresDefinition : sqliteDefinition)}";
        _ = c.ExecuteNonQuery();
    }

    /// <summary>
    /// Accepts only ASCII letters, digits and underscores, starting with a letter or underscore:
    /// "order_items" passes, while "2col", "my-col" and null fail.
    /// </summary>
    private static bool IsIdentifier(string? name)
    {
        if (string.IsNullOrEmpty(name) || !(char.IsAsciiLetter(name[0]) || name[0] == '_'))
            return false;
        foreach (var ch in name)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '_'))
                return false;
        }
        return true;
    }

    private static DbParameter CreateParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // Null becomes DBNull so the provider sends SQL NULL.
        p.Value = value ?? DBNull.Value;
        return p;
    }
}
