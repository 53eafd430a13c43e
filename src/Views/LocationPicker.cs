/* Obdavel.Scada · Views/LocationPicker.cs
 · İl / İlçe / Köy·Mahalle seçici. */

using System.Text.Json.Nodes;
using Obdavel.Scada.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdavel.Scada.Views;

/// <summary>İl → İlçe → Köy/Mahalle bağlı seçici.</summary>
public sealed class LocationPicker {
    private JsonObject tree;
    /// <summary>
    /// Set while the code itself refills lists or sets selections, so that the SelectionChanged
    /// handlers ignore these changes instead of cascading further refills and raising Changed.
    /// </summary>
    private bool filling;

    /// <summary>Bağlı seçici değişince (İl/İlçe/Köy).</summary>
    public event Action Changed;

    /// <summary>İl seçici.</summary>
    public ComboBox Province { get; }
    /// <summary>İlçe seçici.</summary>
    public ComboBox District { get; }
    /// <summary>Köy / mahalle seçici.</summary>
    public ComboBox Settlement { get; }
    /// <summary>İl alanı.</summary>
    public StackPanel ProvinceField { get; }
    /// <summary>İlçe alanı — ShowDistrict ile gösterilir/gizlenir.</summary>
    public StackPanel DistrictField { get; }
    /// <summary>Köy / mahalle alanı — ShowSettlement ile gösterilir/gizlenir.</summary>
    public StackPanel SettlementField { get; }

    /// <summary>İl/ilçe/köy/mahalle ağacıyla kurar.</summary>
    public LocationPicker(JsonNode treeNode, string provinceKey, string districtKey, string settlement) {
        Province = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(10), PlaceholderText = "İl seçin…" };
        District = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(10), PlaceholderText = "İlçe seçin…" };
        Settlement = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(10), PlaceholderText = "Köy / mahalle seçin…" };
        ProvinceField = Forms.Field("İl", Province);
        DistrictField = Forms.Field("İlçe", District);
        SettlementField = Forms.Field("Köy / mahalle", Settlement);
        // A user's province change rebuilds districts with no selection. DistrictKey then reads
        // empty, so the settlement list rebuilds empty too. Changed is raised once, after both
        // lists are settled.
        Province.SelectionChanged += (_, _) => { if (filling) return; FillDistricts(""); FillSettlements(""); Changed?.Invoke(); };
        // The province stays as it is; only the settlement list is rebuilt, with nothing selected.
        District.SelectionChanged += (_, _) => { if (filling) return; FillSettlements(""); Changed?.Invoke(); };
        Settlement.SelectionChanged += (_, _) => { if (!filling) Changed?.Invoke(); };
        // Construction and later reloads share one fill path. The handlers are already attached
        // here, but the filling guard keeps them silent.
        SetTree(treeNode, provinceKey, districtKey, settlement);
    }

    /// <summary>Ağaç + seçili anahtarlar.</summary>
    public void SetTree(JsonNode treeNode, string provinceKey, string districtKey, string settlement) {
        // Anything other than a JSON object leaves tree null, which leaves all three lists empty
        // and the lower two disabled.
        tree = treeNode as JsonObject;
        // This guard covers only the province refill; FillDistricts and FillSettlements set and
        // clear it themselves.
        filling = true;
        Province.Items.Clear();
        if (tree != null)
            foreach (var (key, v) in tree.OrderBy(kv => J.Str(kv.Value, "label", kv.Key), StringComparer.Create(Fmt.TR, true))) {
                var it = new ComboBoxItem { Content = J.Str(v, "label", key), Tag = key };
                Province.Items.Add(it);
                // Keys are compared exactly. If no key matches, no province is selected, and the
                // district and settlement lists below come out empty.
                if (key == provinceKey) Province.SelectedItem = it;
            }
        filling = false;
        // This order is needed: FillDistricts reads ProvinceKey, and FillSettlements reads
        // DistrictKey, so each level must be filled after the one above it has its selection.
        FillDistricts(districtKey);
        FillSettlements(settlement);
    }

    /// <summary>
    /// Yields null when there is no tree, when the key is unknown or empty, or when "districts" is
    /// not an object.
    /// </summary>
    private JsonObject DistrictsOf(string pKey) => tree?[pKey]?["districts"] as JsonObject;

    /// <summary>
    /// select is the district key to reselect; an empty string leaves the list unselected.
    /// </summary>
    private void FillDistricts(string select) {
        filling = true;
        District.Items.Clear();
        var dd = DistrictsOf(ProvinceKey);
        if (dd != null)
            foreach (var (key, v) in dd.OrderBy(kv => J.Str(kv.Value, "label", kv.Key), StringComparer.Create(Fmt.TR, true))) {
                var it = new ComboBoxItem { Content = J.Str(v, "label", key), Tag = key };
                District.Items.Add(it);
                if (key == select) District.SelectedItem = it;
            }
        District.IsEnabled = District.Items.Count > 0;
        filling = false;
    }

    private void FillSettlements(string select) {
        filling = true;
        Settlement.Items.Clear();
        if (DistrictsOf(ProvinceKey)?[DistrictKey]?["settlements"] is JsonArray arr)
            foreach (var s in arr.Select(x => x?.ToString() ?? "").Where(x => x != "").OrderBy(x => x, StringComparer.Create(Fmt.TR, true))) {
                // The name is both the shown text and the tag, so SettlementLabel returns the name
                // itself rather than a key.
                var it = new ComboBoxItem { Content = s, Tag = s };
                Settlement.Items.Add(it);
                if (s == select) Settlement.SelectedItem = it;
            }
        Settlement.IsEnabled = Settlement.Items.Count > 0;
        filling = false;
    }

    /// <summary>Seçili İL anahtarı</summary>
    public string ProvinceKey => (Province.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    /// <summary>Seçili İLÇE anahtarı</summary>
    public string DistrictKey => (District.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    /// <summary>Seçili KÖY / MAHALLE adı</summary>
    public string SettlementLabel => (Settlement.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>İlçe alanı görünür mü</summary>
    public void ShowDistrict(bool on) => DistrictField.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>Köy/mahalle alanı görünür mü</summary>
    public void ShowSettlement(bool on) => SettlementField.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Üç alanı 3 sütun olarak</summary>
    public Grid View() => Forms.Row(3, new UIElement[] { ProvinceField, DistrictField, SettlementField });
}
