/*
 * Loads and stores the database provider settings as JSON, encrypted with Windows DPAPI for the
 * current user and written as Base64 to a file in the data directory. Load tells plain JSON, which
 * starts with '{', from the protected form and rewrites plain files in the protected form. It then
 * resets any PostgreSQL choice to sqlite and saves that. Any read, decode, decryption or parse
 * error yields a default sqlite configuration instead of an exception. Plaintext byte buffers are
 * zeroed after each use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElroVio.Data;

public sealed class DatabaseConnectionConfig
{
    public const string FileName = "database.config.json";

    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes; changing them makes existing files
    /// undecryptable, so Load would fall back to defaults.
    /// </summary>
    private static readonly byte[] ConfigProtectEntropy =
        Encoding.UTF8.GetBytes("ElroVio.DatabaseConfigBlob.v1");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "sqlite";

    [JsonPropertyName("postgresql")]
    public PostgreSqlConnectionOptions? PostgreSql { get; set; }

    /// <summary>PostgreSQL seçili (sqlite değil).</summary>
    public bool IsPostgreSql =>
        string.Equals(Provider?.Trim(), "postgresql", StringComparison.OrdinalIgnoreCase);

    public static string GetConfigPath() => Path.Combine(DatabaseContext.DataDirectory, FileName);

    public static DatabaseConnectionConfig Load()
    {
        var path = GetConfigPath();
        try
        {
            if (!File.Exists(path)) return new DatabaseConnectionConfig();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return new DatabaseConnectionConfig();
            var trimmed = text.TrimStart();
            // Protected content is Base64, which cannot start with '{'.
            var loaded = trimmed.StartsWith('{') ? LoadLegacyPlainAndMigrate(trimmed) : LoadProtected(trimmed);
            return ForceSqlite(loaded);
        }
        catch
        {
            return new DatabaseConnectionConfig();
        }
    }

    private static DatabaseConnectionConfig ForceSqlite(DatabaseConnectionConfig cfg)
    {
        // Returns the instance unchanged unless the provider names PostgreSQL or a PostgreSQL
        // section exists; otherwise both are cleared.
        if (!cfg.IsPostgreSql && cfg.PostgreSql == null)
            return cfg;

        cfg.Provider = "sqlite";
        cfg.PostgreSql = null;
        try
        {
            // Save failures are ignored, so the returned object is sqlite even if the file still
            // holds the old settings.
            cfg.Save();
        }
        catch
        {
            // Sürüm 1.7.10: PostgreSQL kapatıldı — dosyada kalanları yoksay
        }

        return cfg;
    }

    private static DatabaseConnectionConfig LoadLegacyPlainAndMigrate(string json)
    {
        var cfg = JsonSerializer.Deserialize<DatabaseConnectionConfig>(json, JsonOpts) ?? new DatabaseConnectionConfig();
        try
        {
            // Migration is best effort: if saving fails, the parsed settings are still returned
            // and the file stays plain.
            cfg.Save();
        }
        catch
        {
            // salt okunur dizin vb.
        }

        return cfg;
    }

    private static DatabaseConnectionConfig LoadProtected(string base64Text)
    {
        var blob = Convert.FromBase64String(base64Text.Trim().Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "", StringComparison.Ordinal));
        // CurrentUser scope means only the same Windows user can decrypt; for anyone else this
        // throws and Load returns defaults.
        var plain = ProtectedData.Unprotect(blob, ConfigProtectEntropy, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<DatabaseConnectionConfig>(Encoding.UTF8.GetString(plain), JsonOpts) ??
                   new DatabaseConnectionConfig();
        }
        finally
        {
            // Runs in finally so the decrypted bytes are cleared even when deserialization throws;
            // the string built from them is not cleared.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save()
    {
        var path = GetConfigPath();
        var dir = Path.GetDirectoryName(path);
        // Creates the data directory on first save so the file write does not fail.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(this, JsonOpts);
        var plainBytes = Encoding.UTF8.GetBytes(json);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(plainBytes, ConfigProtectEntropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }

        // Written as a single Base64 line; LoadProtected also strips CR and LF in case the file
        // was reformatted.
        File.WriteAllText(path, Convert.ToBase64String(protectedBytes));
    }
}

public sealed class PostgreSqlConnectionOptions
{
    [JsonPropertyName("host")]
    public string? Host { get; set; }

    /// <summary>
    /// 5432 is used when the JSON has no port value.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 5432;

    [JsonPropertyName("database")]
    public string? Database { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }
}
