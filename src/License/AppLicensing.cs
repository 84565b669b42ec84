/*
 * Decides which features and modules the application may use, based on a license file bound to
 * this machine. DeviceId hashes hardware serials into the identifier that both licenses and the
 * trial store are tied to. LicenseValidator finds license.lic in the per-user folder or the
 * executable folder, tries the signed v3 format first and otherwise the older encrypted format,
 * and checks the device and expiry in either case. LicensePolicy.Current builds a policy on every
 * read, choosing in order between remote-client mode, a valid license and an active trial, and the
 * module checks consult that policy.
 */
using Microsoft.Data.Sqlite;
using ElroVio.License;
using ElroVio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElroVio.License;

public static class DeviceId
{
    /// <summary>
    /// Takes at most one non-blank value from each source in this order: processor ID, serial of
    /// disk index 0, baseboard serial and BIOS serial. The values are joined with '|' and hashed
    /// with SHA-256 into 64 lowercase hex characters. If no source yields a value, machine name and
    /// user name are used instead. Any change in which sources respond changes the result, so a
    /// license issued for this hash stops matching.
    /// </summary>
    public static string Get()
    {
        var parts = new List<string>();

        // Each WMI query has its own try block, so a failing source only drops its own part; break
        // keeps the first non-blank value per source.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                var id = obj["ProcessorId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    parts.Add(id.Trim());
                    break;
                }
            }
        }
        catch
        {
            /* ignore */
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                var serial = obj["SerialNumber"]?.ToString();
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    parts.Add(serial.Trim());
                    break;
                }
            }
        }
        catch
        {
            /* ignore */
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                var serial = obj["SerialNumber"]?.ToString();
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    parts.Add(serial.Trim());
                    break;
                }
            }
        }
        catch
        {
            /* ignore */
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (var obj in searcher.Get().Cast<ManagementObject>())
            {
                var serial = obj["SerialNumber"]?.ToString();
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    parts.Add(serial.Trim());
                    break;
                }
            }
        }
        catch
        {
            /* ignore */
        }

        if (parts.Count == 0)
        {
            parts.Add(Environment.MachineName);
            parts.Add(Environment.UserName);
        }

        // Missing sources leave no empty slot: with only processor and BIOS values present the raw
        // text is "cpu|bios", not "cpu|||bios".
        var raw = string.Join("|", parts);
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

public sealed class LicensePolicy
{
    /// <summary>
    /// Builds a new snapshot on each access, which rereads the license file and reruns the hardware
    /// queries; without a valid license it also reads, and may create, the trial file.
    /// </summary>
    public static LicensePolicy Current => GetCurrent();

    public bool IsTrial { get; }
    public bool IsRemoteClient { get; }
    public LicenseTier Tier { get; }
    public LicenseInfo? License { get; }
    public bool CanUseSharing { get; }
    public bool CanUseRemoteClientLogin { get; }
    public bool CanUseWhatsApp { get; }

    /// <summary>
    /// v3 İnclusive: payload içinde modules List varsa true.
    /// Bu durumda modül yetkisi SADECE List'e bakar.
    /// </summary>
    public bool UsesModuleEntitlements { get; }

    private LicensePolicy(bool isTrial, bool isRemoteClient, LicenseTier tier, LicenseInfo? license,
        bool canUseSharing, bool canUseRemoteClientLogin, bool canUseWhatsApp, bool usesModuleEntitlements = false)
    {
        IsTrial = isTrial;
        IsRemoteClient = isRemoteClient;
        Tier = tier;
        License = license;
        CanUseSharing = canUseSharing;
        CanUseRemoteClientLogin = canUseRemoteClientLogin;
        CanUseWhatsApp = canUseWhatsApp;
        UsesModuleEntitlements = usesModuleEntitlements;
    }

    /// <summary>
    /// Remote clients and trials see everything. A license without a module list, or no license at
    /// all, shows every module, while a module list limits visibility to listed modules plus
    /// CariHesap and FaturalandirmaSistemi.
    /// </summary>
    public bool CanSeeModule(ModuleKey module)
    {
        if (IsRemoteClient) return true;
        if (IsTrial) return true; // Trial tüm modülleri görür
        return License?.EnabledModuleKeys == null || IsEntitledByModuleKeys(License, module);
    }

    public bool CanOpenModule(ModuleKey module)
    {
        if (IsRemoteClient) return true;
        if (IsTrial) return true; // Trial tüm modülleri açabilir
        // Only policies without a license object reach the file check. If no valid license is on
        // disk, only CariHesap and FaturalandirmaSistemi open; if the file validates now, the tier
        // rules below decide using this policy's own tier.
        if (License == null && !LicenseValidator.TryValidate(out _, out _))
            return module is ModuleKey.CariHesap or ModuleKey.FaturalandirmaSistemi;

        // With a module list, the list alone decides and the tier is ignored.
        if (License?.EnabledModuleKeys != null)
            return IsEntitledByModuleKeys(License, module);

        // Without a module list, every tier other than Basic opens all modules, and Basic is
        // limited to the five modules listed below.
        if (Tier != LicenseTier.Basic)
            return true;

        return module is ModuleKey.CariHesap or ModuleKey.AlisVerisIslemleri or ModuleKey.StokTakip or ModuleKey.KasaIslemleri or ModuleKey.FaturalandirmaSistemi;
    }

    private static bool IsEntitledByModuleKeys(LicenseInfo license, ModuleKey module)
    {
        // CariHesap ve FaturalandirmaSistemi tüm lisanslarda otomatik gelir
        if (module == ModuleKey.CariHesap || module == ModuleKey.FaturalandirmaSistemi)
            return true;
        if (license.EnabledModuleKeys == null)
            return false;
        // Entries match by enum name, ignoring case and surrounding whitespace, so " stoktakip "
        // grants StokTakip; blank or unknown names are skipped, and Enum.TryParse also accepts
        // numeric strings as enum values.
        return license.EnabledModuleKeys.Any(m =>
            !string.IsNullOrWhiteSpace(m) &&
            Enum.TryParse<ModuleKey>(m.Trim(), ignoreCase: true, out var key) &&
            key == module);
    }

    /// <summary>
    /// Order decides precedence: a remote client wins over everything, a valid license over the
    /// trial, and the trial over the unlicensed fallback.
    /// </summary>
    private static LicensePolicy GetCurrent()
    {
        var isTrialMode = AppState.IsTrialMode;
        if (AppState.IsRemoteClient)
        {
            // Remote clients get Full tier with remote login and WhatsApp but not sharing, and
            // carry no license object.
            return new LicensePolicy(false, true, LicenseTier.Full, null, false, true, true, false);
        }

        if (LicenseValidator.TryValidate(out var license, out _) && license != null)
            return PolicyFromValidatedLicense(license);

        // IsActiveLocalTrial is only reached when the trial flag is off, and on first use it
        // creates the trial file starting today.
        if (isTrialMode || IsActiveLocalTrial())
        {
            return new LicensePolicy(true, false, LicenseTier.Pro, null, true, true, true, false);
        }

        // Lisans yoksa (veya geçersizse) tüm modüller erişimde değil - lisans gerekli
        return new LicensePolicy(false, false, LicenseTier.Pro, null, false, false, false, false);
    }

    /// <summary>
    /// A module list switches the policy to list-based entitlements, with capabilities read from
    /// the license. Otherwise the tier alone decides: only Full enables sharing, remote login and
    /// WhatsApp, and an unrecognised tier is downgraded to Basic.
    /// </summary>
    private static LicensePolicy PolicyFromValidatedLicense(LicenseInfo license)
    {
        var tier = MapTier(license);

        // v3 İnclusive JSON: modules List varsa yetki SADECE List'den
        if (license.EnabledModuleKeys != null)
        {
            var canUseSharing = license.Capabilities?.AllowSharing ?? false;
            var canUseRemoteClientLogin = license.Capabilities?.AllowRemoteClient ?? false;
            var canUseWhatsApp = license.Capabilities?.AllowWhatsApp != false; // verilmemiş veya null → true
            return new LicensePolicy(
                false,
                false,
                tier,
                license,
                canUseSharing: canUseSharing,
                canUseRemoteClientLogin: canUseRemoteClientLogin,
                canUseWhatsApp: canUseWhatsApp,
                usesModuleEntitlements: true);
        }

        return tier switch
        {
            LicenseTier.Basic => new LicensePolicy(false, false, tier, license, false, false, false, false),
            LicenseTier.Pro => new LicensePolicy(false, false, tier, license, false, false, false, false),
            LicenseTier.Full => new LicensePolicy(false, false, tier, license, true, true, true, false),
            _ => new LicensePolicy(false, false, LicenseTier.Basic, license, false, false, false, false)
        };
    }

    private static bool IsActiveLocalTrial()
    {
        try
        {
            var (isActive, _) = TrialStateStore.GetTrialStatus(DeviceId.Get());
            return isActive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A license of version 1 or lower is treated as Pro whatever tier it stores.
    /// </summary>
    private static LicenseTier MapTier(LicenseInfo license)
    {
        if (license.Version <= 1)
            return LicenseTier.Pro;

        return license.Tier;
    }
}

public static class LicenseValidator
{
    /// <summary>Satış makinesinde sipariş sonrası oluşturulan lisans (tercih edilen konum).</summary>
    public static string LicensePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "M-Storage",
            "license.lic");

    /// <summary>Eski kurulumlar: exe klasöründeki license.lic.</summary>
    public static string LegacyLicensePath =>
        Path.Combine(AppContext.BaseDirectory, "license.lic");

    /// <summary>
    /// The per-user path wins whenever that file exists, even if it is invalid; the
    /// executable-folder copy is used only when the per-user file is absent.
    /// </summary>
    public static string? GetExistingLicensePath()
    {
        if (File.Exists(LicensePath))
            return LicensePath;
        if (File.Exists(LegacyLicensePath))
            return LegacyLicensePath;
        return null;
    }

    public static bool TryValidate(out LicenseInfo? license, out string errorMessage)
    {
        license = null;
        var path = GetExistingLicensePath();
        if (path == null)
        {
            errorMessage = $"Lisans dosyası bulunamadı.\n\n" +
                           $"Ayarlar → Lisans bölümünden bu bilgisayar için üretilmiş license.lic dosyasını seçip doğrulayın.\n\n" +
                           $"Kayıt yeri: {LicensePath}";
            return false;
        }

        return TryValidateFromPath(path, out license, out errorMessage);
    }

    public static bool TryValidateFromPath(string filePath, out LicenseInfo? license, out string errorMessage)
    {
        license = null;
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            errorMessage = "Lisans dosyası bulunamadı.";
            return false;
        }

        try
        {
            var licenseText = File.ReadAllText(filePath).Trim();
            // An empty message after a v3 failure means the text was not a v3 envelope at all, so
            // it falls through to the older format.
            if (TryValidateV3(licenseText, out license, out errorMessage))
                return true;
            // A v3 file that was recognised but refused keeps its own reason.
            if (!string.IsNullOrEmpty(errorMessage))
                return false;

            // Older format: the decrypted object must name a device, and that device must equal
            // this machine's hash, ignoring case.
            license = LicenseCrypto.Decrypt(licenseText);
            if (license == null || string.IsNullOrWhiteSpace(license.DeviceId))
            {
                errorMessage = "Lisans dosyası geçersiz veya bozuk.";
                return false;
            }

            var currentDeviceId = DeviceId.Get();
            if (!string.Equals(license.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Bu lisans bu bilgisayar için geçerli değil.\n\nLisans başka bir cihaza ait.";
                return false;
            }

            // Expiry is compared by date only, so a license ending today stays valid through
            // today; a license with no end date never expires.
            if (license.BitisTarihi.HasValue && license.BitisTarihi.Value.Date < DateTime.Today)
            {
                errorMessage = $"Lisans süresi dolmuş.\n\nBitiş tarihi: {license.BitisTarihi:dd.MM.yyyy}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any read or decryption exception becomes a user-facing message instead of
            // propagating.
            errorMessage = $"Lisans dosyası okunamadı: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Geçerli bir license.lic içeriğini LocalAppData\M-Storage altına yazar.
    /// </summary>
    public static bool TryInstallLicenseFromFile(string sourcePath, out string errorMessage)
    {
        // The source is fully validated against this machine before copying, so a file that fails
        // validation never replaces the installed license.
        if (!TryValidateFromPath(sourcePath, out _, out errorMessage))
            return false;

        try
        {
            var dest = LicensePath;
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Any installed license is overwritten with the source file's bytes as they are, not
            // re-encoded.
            File.Copy(sourcePath, dest, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = "Lisans uygulanamadı: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The steps run in this order: decode the envelope, verify its ECDSA P-256 signature, decrypt
    /// the payload with an AES key derived from this machine's device ID, and then compare the
    /// device and the expiry. Only the not-an-envelope case returns with an empty message.
    /// </summary>
    private static bool TryValidateV3(string licenseFileText, out LicenseInfo? license, out string errorMessage)
    {
        license = null;
        errorMessage = string.Empty;

        var envelope = LicenseV3Codec.DecodeLicenseFileText(licenseFileText);
        if (envelope == null)
            return false;

        if (!PublicKeyProvider.TryLoadEcdsaPublicKey(out var publicKey) || publicKey == null)
        {
            errorMessage = "Lisans doğrulama anahtarı bulunamadı.\n\n" +
                           "keys\\public_key.pem dosyasını uygulama klasörüne ekleyin.";
            return false;
        }

        // The key is disposed right after verification because nothing later needs it.
        using (publicKey)
        {
            if (!LicenseSigning.VerifyEnvelopeEcdsaP256(envelope, publicKey))
            {
                errorMessage = "Lisans imzası geçersiz.\n\nLisans dosyası değiştirilmiş olabilir.";
                return false;
            }
        }

        var deviceId = DeviceId.Get();
        var key = LicenseV3KeyDerivation.DeriveAesKey32(deviceId);
        var payload = LicenseCryptoV3.DecryptFromEnvelope(envelope, key);
        if (payload == null || string.IsNullOrWhiteSpace(payload.DeviceId))
        {
            errorMessage = "Lisans dosyası çözülemedi veya bozuk.";
            return false;
        }

        if (!string.Equals(payload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Bu lisans bu bilgisayar için geçerli değil.\n\nLisans başka bir cihaza ait.";
            return false;
        }

        // ExpiresAtUtc is parsed with current-culture rules and converted to local time before the
        // date-only comparison; a missing or unparseable value means no expiry.
        DateTime? bitisTarihi = null;
        if (!string.IsNullOrWhiteSpace(payload.ExpiresAtUtc) &&
            DateTime.TryParse(payload.ExpiresAtUtc, out var expireUtc))
        {
            bitisTarihi = expireUtc.ToLocalTime();
        }

        if (bitisTarihi.HasValue && bitisTarihi.Value.Date < DateTime.Today)
        {
            errorMessage = $"Lisans süresi dolmuş.\n\nBitiş tarihi: {bitisTarihi:dd.MM.yyyy}";
            return false;
        }

        // The payload is mapped onto the shared LicenseInfo shape so that LicensePolicy treats v3
        // and older licenses alike.
        license = new LicenseInfo
        {
            DeviceId = payload.DeviceId,
            Version = payload.Version,
            Tier = payload.Tier,
            Username = payload.Username,
            PasswordHash = payload.PasswordHash,
            BitisTarihi = bitisTarihi,
            EnabledModuleKeys = payload.EnabledModuleKeys,
            Capabilities = payload.Capabilities
        };
        return true;
    }

    /// <summary>
    /// The username matches ignoring case and the hash must match exactly; a license with no stored
    /// hash rejects every login.
    /// </summary>
    public static bool ValidateCredentials(LicenseInfo license, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(license.PasswordHash))
            return false;

        var hash = LicenseCrypto.HashPassword(password);
        return string.Equals(license.Username, username, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(license.PasswordHash, hash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces the JSON that a license is issued against: only the device hash and version 3 are
    /// set, and other properties are serialised with their defaults.
    /// </summary>
    public static string ExportDeviceRequest()
    {
        var request = new LicenseInfo
        {
            DeviceId = DeviceId.Get(),
            Version = 3
        };

        return JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true });
    }
}

public static class PublicKeyProvider
{
    /// <summary>
    /// PEM text of the ECDSA public key, used when no key file exists next to the executable.
    /// </summary>
    private const string EmbeddedPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEThRtBPH+EBBDCblSoikFY0D00/lN\nvpxv0mdxlflmgGF8FquvOsH+PNsWSyOK5BAUwYBxgyChaGIRVGo37LphHw==\n-----END PUBLIC KEY-----";

    private static string PublicKeyPath =>
        Path.Combine(AppContext.BaseDirectory, "keys", "public_key.pem");

    public static bool TryLoadEcdsaPublicKey(out ECDsa? publicKey)
    {
        publicKey = null;

        try
        {
            // A keys\public_key.pem next to the executable overrides the embedded key; any read or
            // parse failure returns false, which TryValidateV3 reports as a missing key.
            var pem = File.Exists(PublicKeyPath)
                ? File.ReadAllText(PublicKeyPath)
                : EmbeddedPublicKeyPem;

            publicKey = PemKeyLoader.LoadEcdsaPublicKeyFromPem(pem);
            return true;
        }
        catch
        {
            publicKey = null;
            return false;
        }
    }
}
