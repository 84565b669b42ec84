/*
 * Reads and writes product rows, their joined lookup names and their serial numbers through
 * ADO.NET, with each public method opening its own connection from DatabaseContext and closing it
 * on return. Reads build display strings for category, unit, tax and supplier from LEFT JOINs, and
 * GetAll and GetById also attach serial numbers from product_serial_numbers. Add, Update, Delete
 * and the two stock methods wrap their writes in one transaction per call, so a failure rolls back
 * every statement of that call. Add, Update and Delete write an audit log entry after commit only
 * when RequestUserContext supplies a user, and a failure while logging never changes their result.
 */
using System.Data.Common;
using ElroVio.Helpers;
using ElroVio.Services;

namespace ElroVio.Data;

/// <summary>Ürünler (products) tablosu ADO.NET ile.</summary>
public static class ProductHelper
{
    /// <summary>Sunucu tarafı sayfalama — ürünleri hafif (seri no olmadan), filtre + count ile döner.</summary>
    public static (List<ProductInfo> Items, int TotalCount) GetPagedLight(string? arama, int skip, int take)
    {
        // Negative offsets become 0 and the page size is clamped to 1..1000, so take 0 reads one
        // row and take 5000 reads 1000; a null search text becomes an empty string, which turns
        // the filter off.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, 1000);
        var q = (arama ?? "").Trim();

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        // Each method that opens a connection calls this right after Open, because the foreign key
        // setting applies per connection.
        DbCompatibility.EnableForeignKeysIfSqlite(conn);

        // The FROM and JOIN text is shared by the count query and the page query, so TotalCount is
        // counted over the same joined rows that the page is cut from.
        const string baseFrom = """
            FROM products p
            LEFT JOIN categories c ON p.kategori_id = c.id
            LEFT JOIN units u ON p.birim_id = u.id
            LEFT JOIN tax_rates t ON p.vergi_orani_id = t.id
            """;
        // With a blank search the WHERE clause stays empty and every product is counted and paged;
        // otherwise one @q pattern is matched against seven columns, including the joined
        // category, unit and tax names.
        var where = "";
        if (!string.IsNullOrWhiteSpace(q))
        {
            where = """
                WHERE (
                    p.barkod LIKE @q OR p.marka LIKE @q OR p.model LIKE @q OR p.aciklama LIKE @q
                    OR c.name LIKE @q OR u.name LIKE @q OR t.name LIKE @q
                )
                """;
        }

        // Count
        int totalCount;
        // Parameters belong to a single command, so @q is added again to the page command below
        // instead of being shared.
        using (var countCmd = conn.CreateCommand())
        {
            // The search text is wrapped in % on both sides, so "abc" becomes "%abc%" and matches
            // it anywhere in a column.
            if (!string.IsNullOrWhiteSpace(q)) countCmd.AddWithValue("@q", "%" + q + "%");
            countCmd.CommandText = "SELECT COUNT(1)\n" + baseFrom + "\n" + where;
            // A null scalar falls back to 0, so an empty table gives TotalCount 0 and an empty
            // list.
            totalCount = Convert.ToInt32(countCmd.ExecuteScalar() ?? 0);
        }

        var list = new List<ProductInfo>();
        using (var cmd = conn.CreateCommand())
        {
            if (!string.IsNullOrWhiteSpace(q)) cmd.AddWithValue("@q", "%" + q + "%");
            cmd.AddWithValue("@take", take);
            cmd.AddWithValue("@skip", skip);
            // Rows are ordered by barkod so that consecutive skip/take windows do not overlap; for
            // example skip 20 with take 10 returns rows 21 to 30 of that order.
            cmd.CommandText = """
                SELECT p.id, p.barkod, p.marka, p.model, p.aciklama, p.kategori_id, p.birim_id, p.tedarikci_id,
                       p.miktar, p.min_stok_seviyesi, p.alis_fiyati, p.satis_fiyati, p.vergi_orani_id, p.created_at,
                       p.image_path, c.name AS cat_name, u.name AS unit_name, t.name AS tax_name, t.rate AS tax_rate
                """ + "\n" + baseFrom + "\n" + where + "\nORDER BY p.barkod\nLIMIT @take OFFSET @skip";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Columns 17 and 18 come from the tax_rates join and are NULL when the product has
                // no tax rate, which yields an empty tax display below.
                var taxName = r.IsDBNull(17) ? "" : r.GetString(17);
                var taxRate = r.IsDBNull(18) ? 0d : r.GetDouble(18);
                // The serial-number query is skipped here, so SeriNumaralari is always an empty
                // list in paged results and callers needing serials must use GetAll or GetById.
                list.Add(new ProductInfo(
                    r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetInt64(5), r.IsDBNull(6) ? null : r.GetInt32(6),
                    r.IsDBNull(7) ? null : r.GetInt64(7), r.GetDouble(8), r.GetDouble(9), r.GetDouble(10), r.GetDouble(11),
                    r.IsDBNull(12) ? null : r.GetInt64(12), r.GetString(13),
                    r.FieldCount > 14 && !r.IsDBNull(14) ? r.GetString(14) : null)
                {
                    KategoriAdi = r.IsDBNull(15) ? "" : r.GetString(15),
                    BirimAdi = r.IsDBNull(16) ? "" : r.GetString(16),
                    VergiOraniAdi = string.IsNullOrEmpty(taxName) ? "" : $"{taxName} (%{taxRate:N1})",
                    SeriNumaralari = new List<string>(),
                });
            }
        }
        return (list, totalCount);
    }

    /// <summary>
    /// Returns every product ordered by barkod with joined names, a supplier display string and its
    /// serial numbers, all read over one connection.
    /// </summary>
    public static List<ProductInfo> GetAll()
    {
        var list = new List<ProductInfo>();
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        // All serial numbers are read in one query and grouped by product id before the product
        // reader opens, so products need no serial query of their own; the lookup's reader is
        // already disposed at this point.
        var serialLookup = LoadAllSeriNumaralari(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT p.id, p.barkod, p.marka, p.model, p.aciklama, p.kategori_id, p.birim_id, p.tedarikci_id,
                   p.miktar, p.min_stok_seviyesi, p.alis_fiyati, p.satis_fiyati, p.vergi_orani_id, p.created_at,
                   p.image_path, c.name AS cat_name, u.name AS unit_name, t.name AS tax_name, t.rate AS tax_rate,
                   car.cari_kodu, car.unvan AS cari_unvan
            FROM products p
            LEFT JOIN categories c ON p.kategori_id = c.id
            LEFT JOIN units u ON p.birim_id = u.id
            LEFT JOIN tax_rates t ON p.vergi_orani_id = t.id
            LEFT JOIN cariler car ON p.tedarikci_id = car.id
            ORDER BY p.barkod
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            var taxName = r.IsDBNull(17) ? "" : r.GetString(17);
            var taxRate = r.IsDBNull(18) ? 0d : r.GetDouble(18);
            // Index 19 and 20 are the supplier columns from the cariler join, and they are NULL
            // when tedarikci_id is NULL or matches no row.
            var imagePath = r.FieldCount > 14 && !r.IsDBNull(14) ? r.GetString(14) : null;
            var cariKodu = r.FieldCount > 19 && !r.IsDBNull(19) ? r.GetString(19) : null;
            var cariUnvan = r.FieldCount > 20 && !r.IsDBNull(20) ? r.GetString(20) : null;
            // Only non-blank parts are joined: code "C01" with title "Acme" gives "C01 | Acme",
            // code alone gives "C01", and neither gives an empty string.
            var tedarikciDisplay = string.Join(" | ", new[] { cariKodu, cariUnvan }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Products without a serial row get a new empty list, so SeriNumaralari is never null.
            var seriler = serialLookup.TryGetValue(id, out var found) ? found : new List<string>();
            list.Add(new ProductInfo(
                id, r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetInt64(5), r.IsDBNull(6) ? null : r.GetInt32(6),
                r.IsDBNull(7) ? null : r.GetInt64(7), r.GetDouble(8), r.GetDouble(9), r.GetDouble(10), r.GetDouble(11),
                r.IsDBNull(12) ? null : r.GetInt64(12), r.GetString(13), imagePath)
            {
                KategoriAdi = r.IsDBNull(15) ? "" : r.GetString(15),
                BirimAdi = r.IsDBNull(16) ? "" : r.GetString(16),
                VergiOraniAdi = string.IsNullOrEmpty(taxName) ? "" : $"{taxName} (%{taxRate:N1})",
                TedarikciDisplay = tedarikciDisplay ?? "",
                SeriNumaralari = seriler
            });
        }
        return list;
    }

    /// <summary>
    /// Groups every serial number by product id; since rows come sorted by product_id then seri_no,
    /// each product's list is already in seri_no order.
    /// </summary>
    private static Dictionary<long, List<string>> LoadAllSeriNumaralari(DbConnection conn)
    {
        var dict = new Dictionary<long, List<string>>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT product_id, seri_no FROM product_serial_numbers ORDER BY product_id, seri_no";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var productId = r.GetInt64(0);
            // The first row seen for a product creates and stores its list; later rows for that
            // product append to the same list object.
            if (!dict.TryGetValue(productId, out var list))
            {
                list = new List<string>();
                dict[productId] = list;
            }
            list.Add(r.GetString(1));
        }
        return dict;
    }

    /// <summary>
    /// Reads the serial numbers of one product in seri_no order; an unknown id gives an empty list.
    /// </summary>
    private static List<string> GetSeriNumaralari(DbConnection conn, long productId)
    {
        var list = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT seri_no FROM product_serial_numbers WHERE product_id = @id ORDER BY seri_no";
        cmd.AddWithValue("@id", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Returns one product with joined names, supplier display and serial numbers, or null when no
    /// row has this id.
    /// </summary>
    public static ProductInfo? GetById(long id)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT p.id, p.barkod, p.marka, p.model, p.aciklama, p.kategori_id, p.birim_id, p.tedarikci_id,
                   p.miktar, p.min_stok_seviyesi, p.alis_fiyati, p.satis_fiyati, p.vergi_orani_id, p.created_at,
                   p.image_path, c.name AS cat_name, u.name AS unit_name, t.name AS tax_name, t.rate AS tax_rate,
                   car.cari_kodu, car.unvan AS cari_unvan
            FROM products p
            LEFT JOIN categories c ON p.kategori_id = c.id
            LEFT JOIN units u ON p.birim_id = u.id
            LEFT JOIN tax_rates t ON p.vergi_orani_id = t.id
            LEFT JOIN cariler car ON p.tedarikci_id = car.id
            WHERE p.id = @id
            """;
        cmd.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Reading stops after the first row, since the id filter matches at most one product.
        if (!r.Read()) return null;
        var docId = r.GetInt64(0);
        var barkod = r.GetString(1);
        var marka = r.IsDBNull(2) ? null : r.GetString(2);
        var model = r.IsDBNull(3) ? null : r.GetString(3);
        var aciklama = r.IsDBNull(4) ? null : r.GetString(4);
        long? kategoriId = r.IsDBNull(5) ? null : r.GetInt64(5);
        int? birimId = r.IsDBNull(6) ? null : r.GetInt32(6);
        long? tedarikciId = r.IsDBNull(7) ? null : r.GetInt64(7);
        var miktar = r.GetDouble(8);
        var minStok = r.GetDouble(9);
        var alis = r.GetDouble(10);
        var satis = r.GetDouble(11);
        long? vergiId = r.IsDBNull(12) ? null : r.GetInt64(12);
        var createdAt = r.GetString(13);
        var imagePath = r.FieldCount > 14 && !r.IsDBNull(14) ? r.GetString(14) : null;
        var katAdi = r.IsDBNull(15) ? "" : r.GetString(15);
        var birimAdi = r.IsDBNull(16) ? "" : r.GetString(16);
        var taxName = r.IsDBNull(17) ? "" : r.GetString(17);
        var taxRate = r.IsDBNull(18) ? 0d : r.GetDouble(18);
        // The tax display combines name and rate with one decimal in the current culture's number
        // format, for example name "X" with rate 18 gives "X (%18.0)"; a missing tax name gives an
        // empty string.
        var vergiAdi = string.IsNullOrEmpty(taxName) ? "" : $"{taxName} (%{taxRate:N1})";
        var cariKodu = r.FieldCount > 19 && !r.IsDBNull(19) ? r.GetString(19) : null;
        var cariUnvan = r.FieldCount > 20 && !r.IsDBNull(20) ? r.GetString(20) : null;
        var tedarikciDisplay = string.Join(" | ", new[] { cariKodu, cariUnvan }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The serial numbers are read with a second command on the same connection while this
        // reader is still open.
        var seriler = GetSeriNumaralari(conn, docId);
        return new ProductInfo(docId, barkod, marka, model, aciklama, kategoriId, birimId, tedarikciId, miktar, minStok, alis, satis, vergiId, createdAt, imagePath)
        {
            KategoriAdi = katAdi,
            BirimAdi = birimAdi,
            VergiOraniAdi = vergiAdi,
            TedarikciDisplay = tedarikciDisplay,
            SeriNumaralari = seriler
        };
    }

    /// <summary>
    /// Inserts a product and its serial numbers in one transaction and returns the new row id; when
    /// Barkod is blank it generates one, retrying on unique-constraint failures.
    /// </summary>
    public static long Add(ProductInsertDto dto)
    {
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        // The product row, the id lookup and all serial inserts share this transaction, so an
        // error in any of them rolls back the product as well.
        using var tx = conn.BeginTransaction();
        try
        {
            // Whether the barcode is generated is decided once from the incoming DTO, before the
            // loop replaces Barkod with generated values.
            var autoBarkod = string.IsNullOrWhiteSpace(dto.Barkod);
            Exception? lastErr = null;
            var ok = false;
            // At most 8 inserts are tried, and only a generated barcode can lead to a second
            // attempt, because the catch below filters on autoBarkod.
            for (var attempt = 0; attempt < 8 && !ok; attempt++)
            {
                // The attempt number is passed as an extra offset, so with a highest existing
                // number of 41 the tries give MS000042, then MS000044 if the table has not
                // changed, and so on.
                if (autoBarkod)
                    dto = dto with { Barkod = NextAutoBarkod(conn, tx, attempt) };
                // A unique-constraint error with a generated barcode is recorded and the loop
                // continues; any other error, or any error with a caller-supplied barcode, goes to
                // the outer catch, which rolls back and rethrows.
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
                        INSERT INTO products (barkod, marka, model, aciklama, kategori_id, birim_id, tedarikci_id,
                            miktar, min_stok_seviyesi, alis_fiyati, satis_fiyati, vergi_orani_id, image_path, created_at)
                        VALUES (@barkod, @marka, @model, @aciklama, @kategori_id, @birim_id, @tedarikci_id,
                            @miktar, @min_stok, @alis, @satis, @vergi_id, @image_path, @created_at)
                        """;
                    cmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
                    AddProductParams(cmd, dto);
                    cmd.ExecuteNonQuery();
                    ok = true;
                }
                catch (Exception ex) when (autoBarkod && DbCompatibility.IsUniqueConstraint(ex))
                {
                    lastErr = ex;
                }
            }

            // When every attempt hit a duplicate, the last database error is rethrown; the
            // fallback exception covers the case where no error was recorded.
            if (!ok)
                throw lastErr ?? new InvalidOperationException("Barkod üretilemedi.");
            // The new id must be read before the serial inserts, which use it as product_id.
            var newId = GetLastInsertId(conn, tx);

            // Blank serial numbers are skipped and others are stored trimmed, all with their own
            // server-time created_at.
            foreach (var sn in dto.SeriNumaralari)
            {
                if (string.IsNullOrWhiteSpace(sn)) continue;
                using var snCmd = conn.CreateCommand();
                snCmd.Transaction = tx;
                snCmd.CommandText = "INSERT INTO product_serial_numbers (product_id, seri_no, created_at) VALUES (@pid, @sn, @created_at)";
                snCmd.AddWithValue("@pid", newId);
                snCmd.AddWithValue("@sn", sn.Trim());
                snCmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
                snCmd.ExecuteNonQuery();
            }
            tx.Commit();

            // Logging happens only after commit and only when a request user is present; GetById
            // opens a separate connection and so sees the committed row.
            var req = RequestUserContext.GetForLogging();
            if (req != null)
            {
                try
                {
                    // Category, unit, supplier and tax names come from the stored row; when
                    // GetById returns null they are logged as "—".
                    var p = GetById(newId);
                    var seriNumaralari = dto.SeriNumaralari.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
                    var newData = new
                    {
                        barkod = dto.Barkod,
                        marka = dto.Marka,
                        model = dto.Model,
                        aciklama = dto.Aciklama,
                        kategori = p?.KategoriAdi ?? "—",
                        birim = p?.BirimAdi ?? "—",
                        tedarikci = p?.TedarikciDisplay ?? "—",
                        miktar = dto.Miktar,
                        min_stok_seviyesi = dto.MinStokSeviyesi,
                        alis_fiyati = dto.AlisFiyati,
                        satis_fiyati = dto.SatisFiyati,
                        vergi_orani = p?.VergiOraniAdi ?? "—",
                        image_path = dto.ImagePath,
                        seri_numara_sayisi = seriNumaralari.Count,
                        seri_numaralari = seriNumaralari
                    };
                    // The log entry id is the new row id cast to int, and the message appends the
                    // brand after " - " only when a brand was given.
                    LogHelper.LogCreate(req.Value.UserId, req.Value.Username, "PRODUCT", (int)newId, dto.Barkod, newData, $"Yeni ürün oluşturuldu: {dto.Barkod}" + (!string.IsNullOrWhiteSpace(dto.Marka) ? " - " + dto.Marka : ""));
                }
                catch { }
            }
            return newId;
        }
        catch
        {
            // Reached for insert failures before commit; the exception is rethrown after rollback,
            // so Add reports errors by throwing rather than by a return value.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Overwrites all product columns except created_at and, when replaceSerialNumbers is true,
    /// replaces the serial-number set; returns false when no row has this id or any step throws.
    /// </summary>
    public static bool Update(long id, ProductInsertDto dto, bool replaceSerialNumbers = true)
    {
        // The old state is read on its own connection before the transaction starts, only when
        // logging is active; if that read fails, the update still runs but no log is written.
        ProductInfo? oldData = null;
        if (RequestUserContext.GetForLogging() != null)
        {
            try { oldData = GetById(id); } catch { }
        }

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        // The column update and the serial-number delete and reinsert share one transaction, so a
        // failed serial insert also undoes the column changes.
        using var tx = conn.BeginTransaction();
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    UPDATE products SET barkod=@barkod, marka=@marka, model=@model, aciklama=@aciklama,
                        kategori_id=@kategori_id, birim_id=@birim_id, tedarikci_id=@tedarikci_id,
                        miktar=@miktar, min_stok_seviyesi=@min_stok, alis_fiyati=@alis,
                        satis_fiyati=@satis, vergi_orani_id=@vergi_id, image_path=@image_path
                    WHERE id=@id
                    """;
                AddProductParams(cmd, dto);
                cmd.AddWithValue("@id", id);
                // Zero affected rows means no product has this id; the transaction is rolled back
                // and false is returned before serials are touched.
                if (cmd.ExecuteNonQuery() == 0) { tx.Rollback(); return false; }
            }

            // When false, the existing serial rows stay untouched whatever dto.SeriNumaralari
            // holds; when true, an empty list removes all of the product's serials.
            if (replaceSerialNumbers)
            {
                using (var delSn = conn.CreateCommand())
                {
                    delSn.Transaction = tx;
                    delSn.CommandText = "DELETE FROM product_serial_numbers WHERE product_id = @id";
                    delSn.AddWithValue("@id", id);
                    delSn.ExecuteNonQuery();
                }
                // Blank entries are skipped and others are inserted trimmed, matching what Add
                // does for new products.
                foreach (var sn in dto.SeriNumaralari)
                {
                    if (string.IsNullOrWhiteSpace(sn)) continue;
                    using var snCmd = conn.CreateCommand();
                    snCmd.Transaction = tx;
                    snCmd.CommandText = "INSERT INTO product_serial_numbers (product_id, seri_no, created_at) VALUES (@pid, @sn, @created_at)";
                    snCmd.AddWithValue("@pid", id);
                    snCmd.AddWithValue("@sn", sn.Trim());
                    snCmd.AddWithValue("@created_at", DateTimeHelper.GetServerTimeSqlite());
                    snCmd.ExecuteNonQuery();
                }
            }

            tx.Commit();

            var req = RequestUserContext.GetForLogging();
            // An update log is written only when both a request user and the pre-update snapshot
            // are available.
            if (req != null && oldData != null)
            {
                try
                {
                    // With replaceSerialNumbers false the new state repeats the old serial list,
                    // since the database list was not changed.
                    var newSeriNumaralari = replaceSerialNumbers
                        ? dto.SeriNumaralari.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList()
                        : oldData.SeriNumaralari.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
                    // Display names for the new state are resolved from the DTO's ids on a
                    // separate connection, because the DTO holds ids but no names.
                    var (newKatAdi, newBirimAdi, newTedarikciDisplay, newVergiAdi) = GetDisplayNamesForDto(dto);
                    // Empty display names from the old snapshot are logged as "—" so old and new
                    // values use the same placeholder.
                    var oldData2 = new { barkod = oldData.Barkod, marka = oldData.Marka, model = oldData.Model, aciklama = oldData.Aciklama, kategori = string.IsNullOrEmpty(oldData.KategoriAdi) ? "—" : oldData.KategoriAdi, birim = string.IsNullOrEmpty(oldData.BirimAdi) ? "—" : oldData.BirimAdi, tedarikci = string.IsNullOrEmpty(oldData.TedarikciDisplay) ? "—" : oldData.TedarikciDisplay, miktar = oldData.Miktar, min_stok_seviyesi = oldData.MinStokSeviyesi, alis_fiyati = oldData.AlisFiyati, satis_fiyati = oldData.SatisFiyati, vergi_orani = string.IsNullOrEmpty(oldData.VergiOraniAdi) ? "—" : oldData.VergiOraniAdi, image_path = oldData.ImagePath, seri_numara_sayisi = oldData.SeriNumaralari.Count, seri_numaralari = oldData.SeriNumaralari };
                    var newData = new { barkod = dto.Barkod, marka = dto.Marka, model = dto.Model, aciklama = dto.Aciklama, kategori = newKatAdi, birim = newBirimAdi, tedarikci = newTedarikciDisplay, miktar = dto.Miktar, min_stok_seviyesi = dto.MinStokSeviyesi, alis_fiyati = dto.AlisFiyati, satis_fiyati = dto.SatisFiyati, vergi_orani = newVergiAdi, image_path = dto.ImagePath, seri_numara_sayisi = newSeriNumaralari.Count, seri_numaralari = newSeriNumaralari };
                    LogHelper.LogUpdate(req.Value.UserId, req.Value.Username, "PRODUCT", (int)id, dto.Barkod, oldData2, newData, $"Ürün güncellendi: {dto.Barkod}");
                }
                catch { }
            }
            return true;
        }
        catch
        {
            // Any error before commit is rolled back and reported as false; unlike Add, the
            // exception is not rethrown.
            tx.Rollback();
            return false;
        }
    }

    /// <summary>
    /// Removes a product together with quote lines that reference it, in one transaction, and
    /// writes a delete log when a request user is present.
    /// </summary>
    public static bool Delete(long id)
    {
        ProductInfo? oldData = null;
        if (RequestUserContext.GetForLogging() != null)
        {
            try { oldData = GetById(id); } catch { }
        }

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Quote lines pointing at the product are deleted first, inside the same transaction,
            // so they go away together with the product or not at all.
            using (var delQl = conn.CreateCommand())
            {
                delQl.Transaction = tx;
                delQl.CommandText = "DELETE FROM quote_lines WHERE product_id = @id";
                delQl.AddWithValue("@id", id);
                delQl.ExecuteNonQuery();
            }
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM products WHERE id = @id";
            cmd.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // After commit the snapshot taken before the transaction is the only record of the
            // deleted product, and it is what the log receives.
            tx.Commit();

            var req = RequestUserContext.GetForLogging();
            if (req != null && oldData != null)
            {
                try
                {
                    var old = new { barkod = oldData.Barkod, marka = oldData.Marka, model = oldData.Model, aciklama = oldData.Aciklama, kategori = oldData.KategoriAdi ?? "—", birim = oldData.BirimAdi ?? "—", tedarikci = oldData.TedarikciDisplay ?? "—", miktar = oldData.Miktar, min_stok_seviyesi = oldData.MinStokSeviyesi, alis_fiyati = oldData.AlisFiyati, satis_fiyati = oldData.SatisFiyati, vergi_orani = oldData.VergiOraniAdi ?? "—", image_path = oldData.ImagePath, seri_numara_sayisi = oldData.SeriNumaralari.Count, seri_numaralari = oldData.SeriNumaralari };
                    LogHelper.LogDelete(req.Value.UserId, req.Value.Username, "PRODUCT", (int)id, oldData.Barkod, old, $"Ürün silindi: {oldData.Barkod}");
                }
                catch { }
            }
            return true;
        }
        catch
        {
            // Any error rolls back both deletes and returns false instead of throwing.
            tx.Rollback();
            return false;
        }
    }

    /// <summary>DTO'dan ID'leri kullanarak görünen adları al (loglama için kullanılıyor)</summary>
    private static (string KatAdi, string BirimAdi, string TedarikciDisplay, string VergiOraniAdi) GetDisplayNamesForDto(ProductInsertDto dto)
    {
        // Each name starts as "—" and stays so when its id is null, zero or negative, or when no
        // matching row exists.
        var katAdi = "—";
        var birimAdi = "—";
        var tedarikciDisplay = "—";
        var vergiAdi = "—";

        using var conn = DatabaseContext.CreateConnection();
        conn.Open();

        // The same id-positive rule as AddProductParams is used, so ids stored as NULL are not
        // looked up here either.
        if (dto.KategoriId != null && dto.KategoriId > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM categories WHERE id = @id";
            cmd.AddWithValue("@id", dto.KategoriId.Value);
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
                katAdi = result.ToString() ?? "—";
        }

        if (dto.BirimId != null && dto.BirimId > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM units WHERE id = @id";
            cmd.AddWithValue("@id", dto.BirimId.Value);
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
                birimAdi = result.ToString() ?? "—";
        }

        if (dto.TedarikciId != null && dto.TedarikciId > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT cari_kodu, unvan FROM cariler WHERE id = @id";
            cmd.AddWithValue("@id", dto.TedarikciId.Value);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                var cariKodu = r.IsDBNull(0) ? null : r.GetString(0);
                var cariUnvan = r.IsDBNull(1) ? null : r.GetString(1);
                // Code and title are joined like the read methods do; if both are blank the result
                // falls back to "—" instead of an empty string.
                tedarikciDisplay = string.Join(" | ", new[] { cariKodu, cariUnvan }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (string.IsNullOrEmpty(tedarikciDisplay)) tedarikciDisplay = "—";
            }
        }

        if (dto.VergiOraniId != null && dto.VergiOraniId > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name, rate FROM tax_rates WHERE id = @id";
            cmd.AddWithValue("@id", dto.VergiOraniId.Value);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                var orAd = r.IsDBNull(0) ? "" : r.GetString(0);
                var orDegeri = r.IsDBNull(1) ? 0.0 : r.GetDouble(1);
                // A tax rate without a name shows only its rate, for example rate 8 gives "%8.0";
                // a named rate gives "name (%8.0)".
                vergiAdi = string.IsNullOrEmpty(orAd) ? $"%{orDegeri:N1}" : $"{orAd} (%{orDegeri:N1})";
            }
        }

        return (katAdi, birimAdi, tedarikciDisplay, vergiAdi);
    }

    /// <summary>MS + 6 hane; max(numeric) + 1 (+ retry sırasında skip).</summary>
    private static string NextAutoBarkod(DbConnection conn, DbTransaction tx, int skip)
    {
        // Runs inside the insert transaction so it reads the same state the following INSERT will
        // see.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // UPPER makes the prefix filter case-insensitive, so barcodes starting with "ms" or "Ms"
        // are scanned too.
        cmd.CommandText =
            "SELECT barkod FROM products WHERE UPPER(barkod) LIKE 'MS%'";
        long next = 0;
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                if (r.IsDBNull(0)) continue;
                var bc = r.GetString(0).Trim();
                // A barcode that is only the prefix is skipped, as is any row whose trimmed value
                // no longer starts with it.
                if (bc.Length <= 2 || !bc.StartsWith("MS", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the largest parseable number after the prefix counts; for example
                // "MS000041" and "MS7" give 41, and "MSX1" is ignored because it does not parse.
                if (long.TryParse(bc.AsSpan(2), out var n) && n > next) next = n;
            }
        }

        // With a highest number of 41 and skip 0 this yields 42; an empty table yields 1 plus
        // skip.
        var n2 = next + 1 + skip;
        // D6 pads to at least six digits, so 42 becomes "MS000042", while values above 999999 just
        // get more digits.
        return "MS" + n2.ToString("D6");
    }

    /// <summary>
    /// Sets the parameters shared by the insert in Add and the update in Update, so both store
    /// values normalized the same way.
    /// </summary>
    private static void AddProductParams(DbCommand cmd, ProductInsertDto dto)
    {
        // A null barcode is sent as an empty string rather than NULL; other text fields are
        // trimmed and sent as NULL when blank.
        cmd.AddWithValue("@barkod", (dto.Barkod ?? "").Trim());
        cmd.AddWithValue("@marka", string.IsNullOrWhiteSpace(dto.Marka) ? DBNull.Value : dto.Marka.Trim());
        cmd.AddWithValue("@model", string.IsNullOrWhiteSpace(dto.Model) ? DBNull.Value : dto.Model.Trim());
        cmd.AddWithValue("@aciklama", string.IsNullOrWhiteSpace(dto.Aciklama) ? DBNull.Value : dto.Aciklama.Trim());
        // Ids that are null, zero or negative are stored as NULL, so an unselected category with
        // id 0 leaves the product without a category.
        cmd.AddWithValue("@kategori_id", dto.KategoriId is > 0 ? dto.KategoriId : DBNull.Value);
        cmd.AddWithValue("@birim_id", dto.BirimId is > 0 ? dto.BirimId : DBNull.Value);
        cmd.AddWithValue("@tedarikci_id", dto.TedarikciId is > 0 ? dto.TedarikciId : DBNull.Value);
        cmd.AddWithValue("@miktar", dto.Miktar);
        cmd.AddWithValue("@min_stok", dto.MinStokSeviyesi);
        cmd.AddWithValue("@alis", dto.AlisFiyati);
        cmd.AddWithValue("@satis", dto.SatisFiyati);
        cmd.AddWithValue("@vergi_id", dto.VergiOraniId is > 0 ? dto.VergiOraniId : DBNull.Value);
        cmd.AddWithValue("@image_path", string.IsNullOrWhiteSpace(dto.ImagePath) ? DBNull.Value : dto.ImagePath.Trim());
    }

    /// <summary>
    /// The id is read through the same connection and transaction that ran the INSERT, since the
    /// last inserted row id is tracked per connection.
    /// </summary>
    private static long GetLastInsertId(DbConnection conn, DbTransaction tx)
    {
        return DbCompatibility.GetLastInsertRowId(conn, tx);
    }

    /// <summary>Satış sonrası stoğu düşür. satilanSeriNumaralari verilirse bu seri numaraları ürünlerden silinir (satılmış sayılır).</summary>
    public static bool StokSatis(long productId, double miktar, List<string>? satilanSeriNumaralari = null)
    {
        // Lowers stock for one product and deletes the given sold serial numbers in one
        // transaction; returns false when the product is missing or any step throws.
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        using var tx = conn.BeginTransaction();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Stock never goes below zero: with miktar 5, selling 3 leaves 2, while selling 5 or 8
            // leaves 0.
            cmd.CommandText = "UPDATE products SET miktar = CASE WHEN miktar > @miktar THEN miktar - @miktar ELSE 0 END WHERE id = @id";
            cmd.AddWithValue("@id", productId);
            cmd.AddWithValue("@miktar", miktar);
            // Zero affected rows means no product has this id, so nothing is changed and false is
            // returned.
            if (cmd.ExecuteNonQuery() == 0) { tx.Rollback(); return false; }

            // A null or empty list changes only the quantity; blank entries are skipped, and a
            // serial number that is not stored for the product deletes nothing without failing.
            if (satilanSeriNumaralari != null && satilanSeriNumaralari.Count > 0)
            {
                foreach (var sn in satilanSeriNumaralari)
                {
                    if (string.IsNullOrWhiteSpace(sn)) continue;
                    using var delSn = conn.CreateCommand();
                    delSn.Transaction = tx;
                    delSn.CommandText = "DELETE FROM product_serial_numbers WHERE product_id = @pid AND seri_no = @sn";
                    delSn.AddWithValue("@pid", productId);
                    delSn.AddWithValue("@sn", sn.Trim());
                    delSn.ExecuteNonQuery();
                }
            }
            tx.Commit();
            return true;
        }
        catch
        {
            // Any error undoes both the stock change and any serial deletes.
            tx.Rollback();
            return false;
        }
    }

    /// <summary>İade/iptal sonrası stoğu artır. iadeSeriNumaralari verilirse bu seri numaraları ürünlere geri eklenir (stoğa dönmüş sayılır).</summary>
    public static bool StokIade(long productId, double miktar, List<string>? iadeSeriNumaralari = null)
    {
        // Raises stock for one product and puts returned serial numbers back in one transaction,
        // returning false only when a statement throws.
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        DbCompatibility.EnableForeignKeysIfSqlite(conn);
        using var tx = conn.BeginTransaction();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The quantity is added without a floor or ceiling, so a negative miktar lowers stock.
            cmd.CommandText = "UPDATE products SET miktar = miktar + @miktar WHERE id = @id";
            cmd.AddWithValue("@id", productId);
            cmd.AddWithValue("@miktar", miktar);
            cmd.ExecuteNonQuery();

            if (iadeSeriNumaralari != null && iadeSeriNumaralari.Count > 0)
            {
                // All serial numbers put back in one call share a single created_at value.
                var now = DateTimeHelper.GetServerTimeSqlite();
                foreach (var sn in iadeSeriNumaralari)
                {
                    if (string.IsNullOrWhiteSpace(sn)) continue;
                    using var insSn = conn.CreateCommand();
                    insSn.Transaction = tx;
                    // OR IGNORE skips a row that a table constraint would reject, such as a serial
                    // number already present, instead of failing the whole return.
                    insSn.CommandText = "INSERT OR IGNORE INTO product_serial_numbers (product_id, seri_no, created_at) VALUES (@pid, @sn, @created)";
                    insSn.AddWithValue("@pid", productId);
                    insSn.AddWithValue("@sn", sn.Trim());
                    insSn.AddWithValue("@created", now);
                    insSn.ExecuteNonQuery();
                }
            }
            tx.Commit();
            return true;
        }
        catch
        {
            // Any error undoes the stock increase and any reinserted serials together.
            tx.Rollback();
            return false;
        }
    }
}
