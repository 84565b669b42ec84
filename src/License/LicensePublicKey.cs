namespace ElroVio.License;

/// <summary>Lisans doğrulama için gömülü ECDSA açık anahtarı (PEM). Özel anahtar yalnızca lisans üretim aracında.</summary>
internal static class LicensePublicKey
{
    /// <summary>
    /// Signature checks depend on this exact key; replacing it makes licenses signed for the old
    /// key fail validation.
    /// </summary>
    public const string Pem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEThRtBPH+EBBDCblSoikFY0D00/lN\n" +
        "vpxv0mdxlflmgGF8FquvOsH+PNsWSyOK5BAUwYBxgyChaGIRVGo37LphHw==\n" +
        "-----END PUBLIC KEY-----";
}
