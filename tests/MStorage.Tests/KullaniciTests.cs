using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Kullanıcı yönetimi: yerelde UserHelper, uzakta /api/users.</summary>
public class KullaniciTests
{
    [Fact]
    public void Yerel_ekle_duzenle_sil_ve_lisans_satiri_degismez()
    {
        Assert.True(UserHelper.Add("yerel1", "ilk-sifre", "Kullanıcı", "Ali", "Veli", "555"));
        var u = UserHelper.GetByUsername("yerel1")!;
        Assert.Equal("Ali", u.Ad);

        Assert.True(UserHelper.Update(u.Id, "yeni-sifre", "Muhasebe", "Ali", "Veli", "556"));
        Assert.Equal("Muhasebe", UserHelper.GetRole("yerel1"));
        Assert.True(UserHelper.Validate("yerel1", "yeni-sifre"));
        Assert.False(UserHelper.Validate("yerel1", "ilk-sifre"));

        Assert.True(UserHelper.Update(u.Id, "", "Depo"));
        Assert.True(UserHelper.Validate("yerel1", "yeni-sifre"));

        Assert.False(UserHelper.Update(-1, "x", "Admin"));
        Assert.False(UserHelper.Delete(-1));

        Assert.True(UserHelper.Delete(u.Id));
        Assert.Null(UserHelper.GetByUsername("yerel1"));
    }

    [Fact]
    public async Task Uzak_admin_listeler_ekler_duzenler_siler_yetkisiz_rol_reddedilir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakadmin", "Admin");
        await TestSunucusu.TokenAsync("uzakdepocu", "Depo");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakadmin", "sifre-1234")).ok);
            Assert.Equal((true, null), await RemoteApiService.AddUserAsync("uzakyeni", "sifre-9", "Patron", "Ad", "Soyad", "123"));
            var (ok, liste) = await RemoteApiService.GetUsersAsync();
            Assert.True(ok);
            var yeni = Assert.Single(liste!, x => x.Username == "uzakyeni");
            Assert.Equal(("Patron", "Ad", "123"), (yeni.Role, yeni.Ad, yeni.Telefon));
            Assert.False((await RemoteApiService.AddUserAsync("uzakyeni", "x", "Depo")).success);

            Assert.True(await RemoteApiService.UpdateUserAsync(yeni.Id, "sifre-10", "Depo"));
            Assert.Equal("Depo", UserHelper.GetRole("uzakyeni"));
            Assert.True(UserHelper.Validate("uzakyeni", "sifre-10"));

            Assert.True(await RemoteApiService.DeleteUserAsync(yeni.Id));
            Assert.Null(UserHelper.GetByUsername("uzakyeni"));
            Assert.False(await RemoteApiService.DeleteUserAsync(UserHelper.GetByUsername("uzakadmin")!.Id));
        }
        finally { UzakIstemciTests.YerelModaDon(); }

        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakdepocu", "sifre-1234")).ok);
            Assert.False((await RemoteApiService.GetUsersAsync()).success);
            var (eklendi, hata) = await RemoteApiService.AddUserAsync("olmamali", "sifre-1", "Admin");
            Assert.False(eklendi);
            Assert.Contains("yetkiniz yok", hata);
            Assert.Null(UserHelper.GetByUsername("olmamali"));
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
