/*
 * Turns JSON replies into two records: QR or pairing data from a connect call, and an instance's
 * name, connection status and profile fields. Each static FromJson reads the properties it knows
 * and ignores the rest.
 */
using System.Text.Json;

namespace ElroVio.Services;

public sealed record EvolutionQrInfo(string? Base64, string? Code, string? PairingCode, int? Count)
{
    /// <summary>Evolution <c>connect</c> pode devolver <c>{ count, pairingCode, code, base64 }</c>.</summary>
    public static EvolutionQrInfo FromJson(JsonElement root)
    {
        string? b64 = null;
        string? code = null;
        string? code2 = null;
        int? count = null;
        // A root that is not an object yields a record with every field null.
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in root.EnumerateObject())
            {
                // Names match case-insensitively, and only values of the expected JSON kind are
                // taken. A repeated key overwrites the earlier value.
                if (p.Name.Equals("base64", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                    b64 = p.Value.GetString();
                else if (p.Name.Equals("code", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                    code = p.Value.GetString();
                else if ((p.Name.Equals("pairingCode", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("pairing_code", StringComparison.OrdinalIgnoreCase))
                         && p.Value.ValueKind == JsonValueKind.String)
                    code2 = p.Value.GetString();
                else if (p.Name.Equals("count", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Number)
                    count = p.Value.GetInt32();
            }
        }

        return new EvolutionQrInfo(b64, code, code2, count);
    }

    /// <summary>
    /// Count is ignored here, so a reply carrying only a count reports no payload.
    /// </summary>
    public bool HasAnyPayload =>
        !string.IsNullOrWhiteSpace(Base64) || !string.IsNullOrWhiteSpace(PairingCode) || !string.IsNullOrWhiteSpace(Code);
}

public sealed record EvolutionInstanceInfo(
    string Name,
    string ConnectionStatus,
    string? OwnerJid,
    string? ProfileName,
    string? ProfilePicUrl)
{
    public static EvolutionInstanceInfo FromJson(JsonElement root)
    {
        // connectionStatus wins when present and non-null, otherwise state is used; for example,
        // {"state":" open "} gives "open".
        var cs = (Gs(root, "connectionStatus") ?? Gs(root, "state") ?? "").Trim();
        return new EvolutionInstanceInfo(
            (Gs(root, "name") ?? "").Trim(),
            cs,
            Gs(root, "ownerJid"),
            Gs(root, "profileName"),
            Gs(root, "profilePicUrl"));
    }

    /// <summary>
    /// Exact-case lookup. A JSON null gives null, but a non-string value makes GetString throw.
    /// </summary>
    static string? Gs(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.GetString() : null;
}
