/* Obdavel.Scada · Views/DeviceChecklist.cs
 · Cihaz onay listesi (DeviceChecklist). */

using Obdavel.Scada.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdavel.Scada.Views;

/// <summary>Cihaz listesi (DeviceChecklist) — cihaz onay kutucukları.</summary>
public sealed class DeviceChecklist {
    /// <summary>
    /// Id is what Selected reports. District and Settlement are not displayed; they are available
    /// to the predicates passed to Filter.
    /// </summary>
    public sealed record Item(int Id, string Title, string Sub, string District, string Settlement);

    /// <summary>
    /// Rows in input order, each item paired with its checkbox. Filter and Selected both walk this
    /// list.
    /// </summary>
    private readonly List<(Item it, CheckBox cb)> rows = [];
    private readonly StackPanel panel = new() { Spacing = 2 };
    /// <summary>
    /// Added to the panel after every row, and visible only when Filter leaves no row showing.
    /// </summary>
    private readonly TextBlock empty = Ui.Text("Uygun istasyon yok.", 13, color: "#5A6B7D");

    /// <summary>selected: başlangıçta işaretli olacak Id'ler.</summary>
    public DeviceChecklist(IEnumerable<Item> items, IEnumerable<int> selected) {
        // Ids that match no item are ignored; duplicates have no effect.
        var sel = selected.ToHashSet();
        foreach (var it in items) {
            var stack = new StackPanel();
            stack.Children.Add(Ui.Text(it.Title, 13.5, FontWeights.SemiBold, "#0C1929"));
            stack.Children.Add(Ui.Text(it.Sub, 12, color: "#5A6B7D"));
            var cb = new CheckBox { Content = stack, IsChecked = sel.Contains(it.Id), Padding = new Thickness(8, 4, 0, 4) };
            rows.Add((it, cb));
            panel.Children.Add(cb);
        }
        panel.Children.Add(this.empty);
        // Every row is kept at first, so the placeholder shows only when items was empty.
        Filter(_ => true);
    }

    /// <summary>İşaretli ve görünür cihaz id'leri</summary>
    public List<int> Selected => (from r in rows where r.cb.IsChecked == true && r.cb.Visibility == Visibility.Visible select r.it.Id).ToList();

    /// <summary>Filtreyi uygular; gizlenen satırların işareti kaldırılır.</summary>
    public void Filter(Func<Item, bool> keep) {
        // Example: rows 1, 2 and 3 with only 2 kept. Rows 1 and 3 are collapsed and unchecked,
        // shown ends true, and the placeholder is hidden. If row 1 is shown again later, it stays
        // unchecked.
        var shown = false;
        foreach (var (it, cb) in rows) {
            var on = keep(it);
            cb.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) cb.IsChecked = false;
            shown |= on;
        }
        empty.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Yuvarlak kutulu, kaydırılabilir liste.</summary>
    public Border View(double maxHeight = 260) => new() {
        Child = new ScrollViewer { Content = panel, MaxHeight = maxHeight, Padding = new Thickness(8, 6, 12, 6) },
        CornerRadius = new CornerRadius(12), BorderBrush = Ui.B("#DCE6EF"), BorderThickness = new Thickness(1), Background = Ui.B("#FFFFFF"),
    };
}
