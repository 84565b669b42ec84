/*
 * Computes the display version once, on first use. It takes the assembly's informational version
 * without any suffix after '+', and otherwise falls back to the assembly version.
 */
using System.Reflection;

namespace ElroVio;

/// <summary>Derlemeye gömülü ürün sürümü.</summary>
internal static class AppBuildInfo
{
    /// <summary>InformationalVersion içindeki `+commit` parçasını çıkarır.</summary>
    internal static string DisplayVersion => LazyDisplayVersion.Value;

    private static readonly Lazy<string> LazyDisplayVersion = new(() =>
    {
        var asm = Assembly.GetExecutingAssembly();
        var iver = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(iver))
        {
            var plus = iver.IndexOf('+', StringComparison.Ordinal);
            // For example, 1.2.3+abc1234 yields 1.2.3. A '+' at index 0, or no '+' at all, keeps
            // the whole string.
            return plus > 0 ? iver[..plus] : iver;
        }

        var v = asm.GetName().Version;
        // Uses major.minor.build of the assembly version, or 0.0.0 when there is none.
        return v is { } ver ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "0.0.0";
    });
}
