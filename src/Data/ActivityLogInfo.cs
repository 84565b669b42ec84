using System.Text;

namespace ElroVio.Data;

/// <summary>
/// Günlük kayıtlarında İngilizce teknik <c>ENTITY_TYPE</c> (ör. PRODUCT) kayıt soyut ilişiğin ve gösterimin kaynağıdır.
/// </summary>
public static class ActivityEntityLabels
{
	/// <summary>Sorgu ve karşılaştırma için standart küçük harf–büyük harf dönüşümü (veritabanı toplama anahtarı).</summary>
	public static string NormalizeKey(string? entityType)
	{
		if (string.IsNullOrWhiteSpace(entityType))
			return "";
		// Hyphens become underscores, so "tax-rate" and "TAX_RATE" give the same key; null or
		// blank input gives "".
		return entityType.Trim().Replace('-', '_').ToUpperInvariant();
	}

	/// <summary>Kullanıcı arayüzünde gösterilen sabit Türkçe etiket.</summary>
	public static string GetDisplayLabel(string? entityType)
	{
		if (string.IsNullOrWhiteSpace(entityType))
			return "—";

		var k = NormalizeKey(entityType);
		// Keys not mapped here fall through to HumanizeUnknown, so a new entity type needs its own
		// arm to get a Turkish label.
		return k switch
		{
			"PRODUCT" => "Ürün",
			"QUOTE" => "Teklif",
			"SALE" => "Satış",
			"REFUND" => "İade",
			"USER" => "Kullanıcı",
			"CATEGORY" => "Kategori",
			"UNIT" => "Birim",
			"TAX_RATE" => "Vergi",
			"CARI" => "Cari",
			"CARI_EKSTRE" => "Cari ekstre",
			"SETTINGS" => "Ayarlar",
			"SYSTEM" => "Sistem",
			"REMINDER" => "Hatırlatıcı",
			_ => HumanizeUnknown(k)
		};
	}

	/// <summary>
	/// Haritada bulunmayan UPPER_SNAKE değeri: kelimeleri büyük harfle başlatır, diğer harfleri küçük (ör. ENGEL_GEMASI → Engel Gemasi).
	/// </summary>
	private static string HumanizeUnknown(string upperSnake)
	{
		if (string.IsNullOrEmpty(upperSnake))
			return "—";

		// A single-word unknown key comes back unchanged in upper case, e.g. "INVOICE".
		if (!upperSnake.Contains('_'))
			return upperSnake;

		var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
		// Doubled or edge underscores leave no empty words, so "A__B" gives "A B".
		var segments = upperSnake.Split('_', StringSplitOptions.RemoveEmptyEntries);
		var sb = new StringBuilder();
		for (var i = 0; i < segments.Length; i++)
		{
			if (i > 0)
				sb.Append(' ');

			var seg = segments[i];
			if (seg.Length == 0)
				continue;

			sb.Append(char.ToUpper(seg[0], culture));
			if (seg.Length > 1)
				sb.Append(seg[1..].ToLower(culture));
		}

		// Input made only of underscores, such as "___", yields no words and is returned as is.
		return sb.Length > 0 ? sb.ToString() : upperSnake;
	}
}

/// <summary>
/// Günlük kaydı — <c>ActivityLogs</c> tablosu satır kopyası.
/// </summary>
public class ActivityLogInfo
{
	public int Id { get; set; }

	public int UserId { get; set; }

	public string Username { get; set; } = "";

	public string ActionType { get; set; } = "";

	/// <summary>Ör. PRODUCT, SALE, CARI, SYSTEM</summary>
	public string EntityType { get; set; } = "";

	public int? EntityId { get; set; }

	public string? EntityName { get; set; }

	public string? OldValues { get; set; }

	public string? NewValues { get; set; }

	public string Description { get; set; } = "";

	public string? ChangesSummary { get; set; }

	public string? IpAddress { get; set; }

	public string? UserAgent { get; set; }

	public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Günlük alt detay — <c>ActivityLogDetails</c> tablosu.
/// </summary>
public class ActivityLogDetailInfo
{
	public int Id { get; set; }

	public int LogId { get; set; }

	public string DetailKey { get; set; } = "";

	public string DetailValue { get; set; } = "";

	public DateTime CreatedAt { get; set; }
}
