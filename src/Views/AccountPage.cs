/*
 * Builds the signed-in user's own account page in code inside the Body panel. One GET to the
 * endpoint fills three section cards: the profile (avatar, name, username, role) with the photo
 * actions, the display name and phone form, and the password change. Each card reports its own
 * results in its status bar. A photo change redraws the card's avatar with the new version and
 * hands that version to the main window, so the top bar follows at once; a new display name
 * reaches the top bar with the hub's next poll.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

/// <summary>Hesabım — görünen ad, telefon, şifre ve profil fotoğrafı (api/mobile/hesap.php).</summary>
public sealed partial class AccountPage : Page
{
    private const string Endpoint = "api/mobile/hesap.php";
    /// <summary>
    /// Parts of the profile card that DrawProfile refills after a name or photo change.
    /// </summary>
    private readonly Grid avatarHost = new();
    private readonly TextBlock nameText = Ui.Text("", 21, FontWeights.Bold, "#0C1929");
    private readonly Button remove = Ui.ActionButton("Fotoğrafı kaldır", "\uE74D", false);
    /// <summary>
    /// The account as the GET returned it; ver and display are then kept in step with each save.
    /// </summary>
    private int id, ver;
    private string username = "", display = "";

    public AccountPage() => InitializeComponent();

    /// <summary>
    /// async void because it is a navigation override; a failed GET leaves only an error card.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Body.Children.Add(Ui.Hero("\uE77B", "Hesabım", "Görünen adınız, telefonunuz, şifreniz ve profil fotoğrafınız."));
        // Demo and logged-out sessions get only the notice card, and no request is made.
        if (App.Hub.IsDemoMode || App.Hub.State == HubState.LoggedOut) { Body.Children.Add(Forms.LiveRequired("Hesap ayarları")); return; }
        JsonNode data;
        try { data = await App.Hub.Api.GetAsync(Endpoint); }
        catch (Exception ex) { Body.Children.Add(Forms.SectionCard("\uE7BA", "Hesap bilgisi alınamadı", ex.Message, "Kaydet", false).Card); return; }
        var u = data["user"];
        id = J.Int(u, "id") ?? 0;
        ver = J.Int(u, "avatar") ?? 0;
        username = J.Str(u, "username", "");
        display = J.Str(u, "display", "");
        Body.Children.Add(ProfileCard(J.Str(u, "roleLabel", "")));
        Body.Children.Add(InfoCard(J.Str(u, "phone", "")));
        // Falls back to 4 like the users page when the reply gives no minimum.
        Body.Children.Add(PasswordCard(J.Int(data, "passwordMin") ?? 4));
    }

    /// <summary>
    /// Shows the display name, or the username when it is empty, with its avatar at the current
    /// version; the remove button is offered only while a photo exists.
    /// </summary>
    private void DrawProfile()
    {
        var name = display != "" ? display : username;
        nameText.Text = name;
        avatarHost.Children.Clear();
        avatarHost.Children.Add(Avatars.View(id, ver, name, 72));
        remove.Visibility = ver > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border ProfileCard(string roleLabel)
    {
        var s = Forms.SectionCard("\uE77B", "Profil", "Fotoğrafınız üst çubukta ve kullanıcı listesinde görünür.", "Kaydet", false);
        var info = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(nameText);
        var user = Ui.Text("@" + username, 13.5, FontWeights.SemiBold, "#5A6B7D");
        user.FontFamily = Ui.Mono;
        info.Children.Add(user);
        info.Children.Add(Forms.Badge(roleLabel, "info"));
        var row = new Grid { ColumnSpacing = 18 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(avatarHost);
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        s.Body.Children.Add(row);
        DrawProfile();

        // Both photo actions end here: the new version goes to the card and to the top bar.
        void Apply(int v, string msg)
        {
            ver = v;
            App.MainWin?.SetOwnAvatar(v);
            DrawProfile();
            s.Show(InfoBarSeverity.Success, "Tamam", msg);
        }
        var pick = Ui.ActionButton("Fotoğraf seç", "\uE722", accent: true);
        pick.Click += async (_, _) =>
        {
            try
            {
                // A null result means the picker was cancelled; nothing is uploaded.
                if (await Avatars.PickAsBase64() is not { } data64) return;
                Apply(await Avatars.UploadAsync(id, data64), "Profil fotoğrafı kaydedildi.");
            }
            catch (Exception ex) { s.Show(InfoBarSeverity.Error, "Fotoğraf yüklenemedi", ex.Message); }
        };
        remove.Click += async (_, _) =>
        {
            try { await Avatars.DeleteAsync(id); Apply(0, "Profil fotoğrafı kaldırıldı."); }
            catch (Exception ex) { s.Show(InfoBarSeverity.Error, "Fotoğraf kaldırılamadı", ex.Message); }
        };
        s.Actions.Children.Add(pick);
        s.Actions.Children.Add(remove);
        return s.Card;
    }

    private Border InfoCard(string phoneValue)
    {
        var s = Forms.SectionCard("\uE70F", "Kişisel bilgiler", "Kullanıcı adı değiştirilemez.");
        var name = Forms.Txt(display); name.MaxLength = 120;
        var phone = Forms.Txt(phoneValue, placeholder: "05xx xxx xx xx"); phone.MaxLength = 30;
        s.Body.Children.Add(Forms.Row(2, Forms.Field("Ad soyad *", name), Forms.Field("Telefon", phone)));
        s.Save.Click += async (_, _) =>
        {
            if (name.Text.Trim() == "") { s.Show(InfoBarSeverity.Warning, "Eksik bilgi", "Ad soyad zorunludur."); return; }
            await Post(s, new { action = "profile", displayName = name.Text.Trim(), phone = phone.Text.Trim() }, "Kaydedilemedi",
                () => { display = name.Text.Trim(); DrawProfile(); });
        };
        return s.Card;
    }

    private Border PasswordCard(int min)
    {
        var s = Forms.SectionCard("\uE72E", "Şifre değiştir", $"Yeni şifre en az {min} karakter olmalı.", "Şifreyi değiştir");
        PasswordBox Box(string hint) => new() { CornerRadius = new CornerRadius(10), PlaceholderText = hint };
        var current = Box("Mevcut şifreniz");
        var pw = Box($"En az {min} karakter");
        var again = Box("Yeni şifre tekrar");
        s.Body.Children.Add(Forms.Row(3, Forms.Field("Mevcut şifre", current), Forms.Field("Yeni şifre", pw), Forms.Field("Yeni şifre (tekrar)", again)));
        // Checks stop at the first failure; a wrong current password is the server's to report.
        s.Save.Click += async (_, _) =>
        {
            if (current.Password == "") { s.Show(InfoBarSeverity.Warning, "Eksik bilgi", "Mevcut şifrenizi girin."); return; }
            if (pw.Password.Length < min) { s.Show(InfoBarSeverity.Warning, "Şifre kısa", $"Şifre en az {min} karakter olmalı."); return; }
            if (pw.Password != again.Password) { s.Show(InfoBarSeverity.Warning, "Şifreler aynı değil", "Yeni şifreyi iki kez aynı girin."); return; }
            await Post(s, new { action = "password", current = current.Password, password = pw.Password }, "Şifre değiştirilemedi",
                () => current.Password = pw.Password = again.Password = "");
        };
        return s.Card;
    }

    /// <summary>
    /// Sends one action with the section's save button disabled. On success it runs done and shows
    /// the server's message; on failure the server's error (a wrong current password, a too short
    /// one) or the connection error goes to the same bar.
    /// </summary>
    private static async Task Post(Forms.Section s, object body, string failTitle, Action done)
    {
        s.Save.IsEnabled = false;
        try
        {
            var res = await App.Hub.Api.PostAsync(Endpoint, body);
            done();
            s.Show(InfoBarSeverity.Success, "Kaydedildi", J.Str(res, "message", "Kaydedildi."));
        }
        catch (Exception ex) { s.Show(InfoBarSeverity.Error, failTitle, ex.Message); }
        finally { s.Save.IsEnabled = true; }
    }
}
