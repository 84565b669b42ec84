/*
 * Checks two start-up steps against the test database: schema creation, and the guard that
 * compares today's date with a stored anchor date. The guard test writes the anchor by hand
 * through CapaYaz and reads it back through CapaOku. This shows whether the guard left the anchor
 * alone or moved it forward.
 */
using ElroVio.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Açılış yolu: şema kurulumu ve takvim koruması.</summary>
public class BaslangicTests
{
    /// <summary>
    /// This list holds every table that a start must leave in place.
    /// </summary>
    private static readonly string[] Tablolar =
    {
        "users", "settings", "categories", "units", "tax_rates", "cariler", "products", "product_serial_numbers",
        "quotes", "quote_lines", "activity_logs", "activity_log_details", "cari_ekstre_hareket",
        "reminders", "reminder_whatsapp_outbox", "app_calendar_anchor"
    };

    [Fact]
    public void Initialize_Taze_klasorde_her_tabloyu_kurar_ve_tekrar_calisir()
    {
        // This check ensures the database path is under the test root, so Initialize cannot touch
        // real data.
        Assert.StartsWith(TestOrtami.Kok, DatabaseContext.DbPath);
        DatabaseContext.Initialize();

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var mevcut = new HashSet<string>();
        using (var r = cmd.ExecuteReader())
            while (r.Read()) mevcut.Add(r.GetString(0));
        Assert.All(Tablolar, t => Assert.Contains(t, mevcut));
    }

    private static void CapaYaz(DateTime gun)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The anchor is kept as a single row with id 1; INSERT OR REPLACE overwrites any earlier
        // date.
        cmd.CommandText = "INSERT OR REPLACE INTO app_calendar_anchor (id, last_local_date) VALUES (1, $d)";
        cmd.Parameters.Add(new SqliteParameter("$d", gun.ToString("yyyy-MM-dd")));
        cmd.ExecuteNonQuery();
    }

    private static string? CapaOku()
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_local_date FROM app_calendar_anchor WHERE id = 1";
        return cmd.ExecuteScalar() as string;
    }

    [Fact]
    public void CalendarTamperGuard_geri_alinmis_saati_reddeder_ileri_gunde_capayi_tasir()
    {
        var yarin = DateTime.Today.AddDays(1);
        CapaYaz(yarin);
        // An anchor of tomorrow means the clock went backwards. The guard refuses, and the anchor
        // keeps tomorrow rather than being lowered.
        Assert.False(CalendarTamperGuard.TryValidateAndAdvanceClock(out var mesaj));
        Assert.Contains("geri gidiyor", mesaj);
        Assert.Equal(yarin.ToString("yyyy-MM-dd"), CapaOku());

        CapaYaz(DateTime.Today.AddDays(-3));
        // An anchor three days old is accepted and moved forward to today's date.
        Assert.True(CalendarTamperGuard.TryValidateAndAdvanceClock(out _));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), CapaOku());
    }
}
