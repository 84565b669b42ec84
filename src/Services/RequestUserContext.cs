using System.Threading;
using ElroVio.Data;

namespace ElroVio.Services;

/// <summary>
/// Log kayıtlarına yazılacak kullanıcı. Paylaşım sunucusundaki bir istek sırasında o isteğin oturum
/// kullanıcısı (istek başına, aynı süreçteki masaüstü oturumuna karışmaz), aksi hâlde masaüstünde
/// giriş yapmış kullanıcı.
/// </summary>
public static class RequestUserContext
{
    private static readonly AsyncLocal<(int UserId, string Username)?> _istekKullanicisi = new();

    /// <summary>Web oturumundaki kullanıcı adını bu isteğe bağlar; users tablosunda yoksa lisans sahibidir (-1).</summary>
    public static void SetFromSession(string? username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            _istekKullanicisi.Value = null;
            return;
        }
        var user = UserHelper.GetByUsername(username);
        _istekKullanicisi.Value = ((int)(user?.Id ?? -1), username);
    }

    public static (int UserId, string Username)? GetForLogging()
    {
        var istek = _istekKullanicisi.Value;
        if (istek.HasValue)
            return istek;
        if (AppState.CurrentUserId.HasValue && !string.IsNullOrWhiteSpace(AppState.CurrentUsername))
            return (AppState.CurrentUserId.Value, AppState.CurrentUsername);
        return null;
    }
}
