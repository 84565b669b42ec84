using System.Data.Common;

namespace ElroVio.Data;

/// <summary>
/// ADO.NET komutları için yardımcı metodlar.
/// Mevcut AddWith (Npgsql) API'si ile uyumlu erişim sağlar.
/// </summary>
public static class AdoNetExtensions
{
	/// <summary>
	/// Komuta parametre ekler. Npgsql'deki AddWithValue ile aynı imza.
	/// SQLite'da da geçerli olduğu için veri-katmanı agnostik kalınır.
	/// </summary>
	public static void AddWithValue(this DbCommand command, string parameterName, object value)
	{
		var p = command.CreateParameter();
		p.ParameterName = parameterName;
		// A null value becomes DBNull.Value, since ADO.NET treats a null Value as unset rather
		// than SQL NULL.
		p.Value = value ?? DBNull.Value;
		command.Parameters.Add(p);
	}
}
