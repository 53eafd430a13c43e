/*
 * Builds a form for registering a station on the server. On navigation it fetches a location tree
 * from the endpoint, then renders code and name fields and a LocationPicker. Saving posts a
 * "create" action. A dialog can post "location_add" to add a missing province, district or
 * settlement. The tree field holds the latest tree returned and is shared by Render and
 * AddLocation. In demo mode, or when logged out, it stops before sending any request.
 */
using System;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

/// <summary>Yeni istasyon ekleme — cihaz kodu, ad ve konum (il → ilçe → köy/mahalle).</summary>
public sealed partial class DeviceAddPage
{
    /// <summary>
    /// One endpoint serves every call: a GET returns the tree, and POSTs are told apart by their
    /// "action" field.
    /// </summary>
    private const string Endpoint = "api/mobile/cihaz-ekle.php";
    /// <summary>
    /// Detached copy of the server's latest location tree; it stays null when a response has no
    /// "tree".
    /// </summary>
    private JsonNode? tree;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Body.Children.Add(Ui.Hero("\uE710", "Cihaz ekle", "Yeni istasyon kaydı: benzersiz kod, ad ve konum (il → ilçe → köy / mahalle)."));

        // The hero is added first, so it shows even when the page stops here without calling
        // Render.
        if (App.Hub.IsDemoMode || App.Hub.State == HubState.LoggedOut) { Body.Children.Add(Forms.LiveRequired("Cihaz ekleme")); return; }
        try
        {
            var data = await App.Hub.Api.GetAsync(Endpoint);
            // Render still runs when the tree is null, and passes the null on to the picker.
            tree = data["tree"]?.DeepClone();
            Render();
        }
        catch (Exception ex) { Body.Children.Add(Forms.SectionCard("\uE7BA", "Yüklenemedi", ex.Message, "Kaydet", false).Card); }
    }

    private void Render()
    {
        var s = Forms.SectionCard("\uE710", "Yeni istasyon", "İstasyon kimliği cihazdaki kod ile aynı olmalıdır (ör. AKT-010). Yalnız harf, rakam ve tire.", "Cihazı kaydet", true);
        // Typed input is forced to upper case with a limit of 24 characters.
        var code = Forms.Txt("", 220, "AKT-001", true); code.MaxLength = 24; code.CharacterCasing = CharacterCasing.Upper;
        var name = Forms.Txt("", 420, "ör. Sav Beldesi Depo & Kuyu"); name.MaxLength = 120;
        s.Body.Children.Add(Forms.Row(2, Forms.Field("İstasyon kimliği", code), Forms.Field("İstasyon adı", name)));

        // The picker starts on the province key "isparta" with no district or settlement selected.
        var picker = new LocationPicker(tree, "isparta", "", "");
        s.Body.Children.Add(picker.View());

        var addLoc = Ui.ActionButton("Listede yok mu? Konum ekle", "\uE710");
        // The same section and picker are passed in, so the dialog's messages and the new
        // selection land in this form.
        addLoc.Click += async (_, _) => await AddLocation(s, picker);
        s.Actions.Children.Add(addLoc);

        s.Save.Click += async (_, _) =>
        {
            // Length is the only check on the code: " AB " trims to 2 characters and gets the
            // warning.
            if (code.Text.Trim().Length < 3 || name.Text.Trim() == "") { s.Show(InfoBarSeverity.Warning, "Eksik bilgi", "İstasyon kimliği ve adı zorunludur."); return; }
            // An empty key or label means that level of the location is not selected.
            if (picker.ProvinceKey == "" || picker.DistrictKey == "" || picker.SettlementLabel == "") { s.Show(InfoBarSeverity.Warning, "Eksik konum", "İl, ilçe ve köy / mahalle seçin."); return; }
            // Disabled while the request is pending to prevent double saves; the finally block
            // re-enables it on both success and failure.
            s.Save.IsEnabled = false;
            try
            {
                var d = await App.Hub.Api.PostAsync(Endpoint, new
                {
                    action = "create", code = code.Text.Trim(), name = name.Text.Trim(),
                    province = picker.ProvinceKey, district = picker.DistrictKey, settlement = picker.SettlementLabel,
                });
                // A missing deviceId becomes 0, and no detail button is added.
                int id = J.Int(d, "deviceId") ?? 0;
                s.Show(InfoBarSeverity.Success, "Cihaz eklendi",
                    $"{name.Text.Trim()} ({code.Text.Trim().ToUpperInvariant()}) kaydedildi. Cihaz veri göndermeye başlayınca SCADA ekranında görünür.");
                // Only code and name are cleared; the picker keeps its location for the next
                // station.
                code.Text = ""; name.Text = "";
                // Not awaited, so the refresh runs in the background.
                App.Hub.RefreshAsync();
                // Each successful save adds another button, and earlier ones stay in place.
                if (id > 0)
                {
                    var open = Ui.ActionButton("Cihaz detayını aç", "\uE8A7", true);
                    // Does nothing if MainWin is null.
                    open.Click += (_, _) => App.MainWin?.OpenDevice(new DeviceRef(id, 0, "kuyu", false));
                    s.Actions.Children.Add(open);
                }
            }
            catch (Exception ex) { s.Show(InfoBarSeverity.Error, "Kaydedilemedi", ex.Message); }
            finally { s.Save.IsEnabled = true; }
        };

        Body.Children.Add(s.Card);
    }

    private async System.Threading.Tasks.Task AddLocation(Forms.Section s, LocationPicker picker)
    {
        var kind = new RadioButtons { Header = "Ne eklenecek?" };
        kind.Items.Add("İl"); kind.Items.Add("İlçe (seçili ile)"); kind.Items.Add("Köy / mahalle (seçili ilçeye)");
        kind.SelectedIndex = 2;
        var nameBox = Forms.Txt("", 320, "Ad"); nameBox.MaxLength = 80;

        var stack = new StackPanel { Spacing = 14, MinWidth = 380 };
        stack.Children.Add(kind);
        stack.Children.Add(Forms.Field("Ad", nameBox));
        var dialog = new ContentDialog { Title = "Konum ekle", Content = stack, PrimaryButtonText = "Ekle", CloseButtonText = "İptal", DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot };
        // Cancel or close returns without any request.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Index 2, the default, maps to "settlement".
        string what = kind.SelectedIndex == 0 ? "province" : kind.SelectedIndex == 1 ? "district" : "settlement";
        try
        {
            var data = await App.Hub.Api.PostAsync(Endpoint, new { action = "location_add", kind = what, name = nameBox.Text.Trim(), province = picker.ProvinceKey, district = picker.DistrictKey });
            tree = data["tree"]?.DeepClone();
            var key = J.Str(data, "key", "");
            // Yeni kaydı seçili bırak.
            var prov = what == "province" ? key : picker.ProvinceKey;
            // Adding a district gives prov as the current province, dist as the new key and an
            // empty label. Adding a province gives prov as the new key and clears dist and label.
            var dist = what == "district" ? key : what == "settlement" ? picker.DistrictKey : "";
            // Falls back to the typed name if the response has no "label".
            var label = what == "settlement" ? J.Str(data, "label", nameBox.Text.Trim()) : "";
            picker.SetTree(tree, prov, dist, label);
            s.Show(InfoBarSeverity.Success, "Eklendi", "Konum listeye eklendi ve seçildi.");
        }
        catch (Exception ex) { s.Show(InfoBarSeverity.Error, "Eklenemedi", ex.Message); }
    }
}
