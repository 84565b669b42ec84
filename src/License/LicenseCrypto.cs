using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElroVio.License;

/// <summary>
/// v3 lisans dosyasının zarfı. Dosya metni bu nesnenin JSON hâlidir; ikili alanlar Base64'tür.
/// İmza (ECDSA P-256, SHA-256, IEEE P1363) Nonce + Ciphertext + Tag baytlarının art arda
/// eklenmiş hâli üzerindedir; şifreleme AES-256-GCM'dir.
/// </summary>
public sealed class LicenseEnvelope
{
    public int Format { get; set; }
    public string Nonce { get; set; } = "";
    public string Ciphertext { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Signature { get; set; } = "";

    internal byte[] SignedBytes()
    {
        var nonce = Convert.FromBase64String(Nonce);
        var cipher = Convert.FromBase64String(Ciphertext);
        var tag = Convert.FromBase64String(Tag);
        var all = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(all, 0);
        cipher.CopyTo(all, nonce.Length);
        tag.CopyTo(all, nonce.Length + cipher.Length);
        return all;
    }
}

/// <summary>v3 zarfından çözülen lisans içeriği.</summary>
public sealed class LicensePayload
{
    public string DeviceId { get; set; } = "";
    public int Version { get; set; }
    public LicenseTier Tier { get; set; }
    public string? Username { get; set; }
    public string? PasswordHash { get; set; }
    public string? ExpiresAtUtc { get; set; }
    public List<string>? EnabledModuleKeys { get; set; }
    public LicenseCapabilities? Capabilities { get; set; }
}

public static class LicenseV3Codec
{
    /// <summary>Metin bir v3 zarfı değilse null.</summary>
    public static LicenseEnvelope? DecodeLicenseFileText(string text)
    {
        try
        {
            var env = JsonSerializer.Deserialize<LicenseEnvelope>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (env == null || env.Format != 3 || string.IsNullOrEmpty(env.Ciphertext) || string.IsNullOrEmpty(env.Signature))
                return null;
            return env;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class LicenseSigning
{
    public static bool VerifyEnvelopeEcdsaP256(LicenseEnvelope envelope, ECDsa publicKey)
    {
        try
        {
            return publicKey.VerifyData(envelope.SignedBytes(), Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public static class LicenseV3KeyDerivation
{
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("M-Storage.License.v3");

    /// <summary>Cihaz kimliğinden HKDF-SHA256 ile 32 baytlık AES anahtarı.</summary>
    public static byte[] DeriveAesKey32(string deviceId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(deviceId.Trim().ToLowerInvariant()), 32, Salt);
}

public static class LicenseCryptoV3
{
    /// <summary>Anahtar bu cihazınki değilse ya da içerik bozuksa null.</summary>
    public static LicensePayload? DecryptFromEnvelope(LicenseEnvelope envelope, byte[] key)
    {
        try
        {
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var cipher = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(key, tag.Length))
                aes.Decrypt(nonce, cipher, tag, plain);
            return JsonSerializer.Deserialize<LicensePayload>(plain, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public static class PemKeyLoader
{
    public static ECDsa LoadEcdsaPublicKeyFromPem(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }
}

public static class LicenseCrypto
{
    /// <summary>
    /// Eski lisans biçimi. Onu çözecek bir sır bu programda yok: hiçbir dosyayı tanımaz, null döner.
    /// </summary>
    public static LicenseInfo? Decrypt(string licenseText) => null;

    /// <summary>Parola özeti: UTF-8 baytlarının SHA-256'sı, küçük harf onaltılık (her platformda aynı).</summary>
    public static string HashPassword(string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""))).ToLowerInvariant();
}
