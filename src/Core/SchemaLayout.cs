/*
 * Computes the overview screen layout from the well list. Wells marked AnaDepo go into a
 * vertically centered column of main tanks, and the rest into rows of up to three cards below the
 * top section. Height is settled first and width follows from it. Signature writes the order of
 * both groups as text, so two plans with the same grouping compare equal.
 */
namespace Obdavel.Scada.Core;

/// <summary>
/// Şema dinamik yerleşim planı (WinUI bağımlılığı yok):
///   Tuval en az 1600 genişlik; en-boy oranı verilirse yüksekliğe göre genişler, maks 2700.
///   Ana depolar tek sütunda, MainY çevresinde ortalı dizilir. Üst bölüm en az 440.
///   Depo olmayan kuyular üst bölümün altında 3'erli satırlara sarılır;
///   kart genişliği = kolon − 20, kart kolonunda ortalı.
/// </summary>
public sealed class SchemaLayout
{
    public const double MinW = 1600, MaxW = 2700, MainY = 240, TopH = 440;
    public const double SideHead = 32, SideCardH = 60, SideGap = 14;
    public const double SideTankS = 104, SideRowH = 186;
    public const double SideMargin = 12;

    public int N { get; private init; }
    public double W { get; private init; }
    public double H { get; private init; }
    public double SideColW { get; private init; }
    public double TopSectionH { get; private set; } = TopH;

    public double SideCardW => SideColW - 20;

    /// <summary>Ana depo dizilimi: (kuyu, merkez Y).</summary>
    public List<(int Index, double Y)> Ana { get; } = new();

    /// <summary>Depo olmayan kuyular: (kuyu, kart sol X, kart üst Y).</summary>
    public List<(int Index, double CardX, double CardTop)> Ayri { get; } = new();

    public string Signature => string.Join(",", Ana.Select(x => x.Index)) + "|" + string.Join(",", Ayri.Select(x => x.Index));

    public static SchemaLayout Plan(IReadOnlyList<KuyuSlot>? list, double aspect = 0)
    {
        // A null or empty list plans five wells, with the first two as main tanks.
        var n = list is { Count: > 0 } ? list.Count : 5;
        var anaDepo = new List<int>();
        var ayri = new List<int>();
        for (var k = 0; k < n; k++)
        {
            ((list is { Count: > 0 } ? list[k].AnaDepo : k < 2) ? anaDepo : ayri).Add(k);
        }

        // With three main tanks the step is 150, so topY = 240 + 1 × 150 = 390 and topH = max(440,
        // 390 + 73 + 12) = 475.
        var adim = anaDepo.Count <= 2 ? 164.0 : 150.0;
        var topY = MainY + (anaDepo.Count - 1) / 2.0 * adim;
        var topH = Math.Max(TopH, topY + 73 + SideMargin);

        var rows = (int)Math.Ceiling(ayri.Count / 3.0); // ≤3 tek satır, 4+ satırlara sarılır

        // Each started row of three cards adds a full row height. For example, four side wells
        // give 2 rows, so h = 475 + 32 + 2 × 186 = 879.
        var h = ayri.Count > 0 ? topH + SideHead + rows * SideRowH : topH;
        // Without an aspect ratio the width is always 1600. With one, it is clamped to 1600–2700,
        // so h = 879 at aspect 2 gives 1758.
        var w = aspect > 0 ? Math.Clamp(h * aspect, MinW, MaxW) : MinW;
        var colW = (w - 2 * SideMargin) / 3.0;
        var plan = new SchemaLayout
        {
            N = n, H = h, W = w, SideColW = colW,
        };
        for (var i = 0; i < anaDepo.Count; i++)
        {
            plan.Ana.Add((anaDepo[i], MainY + (i - (anaDepo.Count - 1) / 2.0) * adim));
        }

        // cols counts only the columns actually used, at most three, so one or two cards are
        // centered as a narrower block. With W = 1600, colW is 525.33, and a single card gives
        // cardX = (1600 − 525.33) / 2 + 10 = 547.33.
        var cols = Math.Max(1, Math.Min(3, ayri.Count));
        var cardX = (w - cols * colW) / 2.0 + (colW - plan.SideCardW) / 2.0;
        for (var i = 0; i < ayri.Count; i++)
        {
            // i % 3 picks the column and i / 3 picks the row, so every row starts at the same
            // cardX as the first.
            plan.Ayri.Add((ayri[i], cardX + (i % 3) * colW, topH + SideHead + (i / 3) * SideRowH));
        }
        plan.TopSectionH = topH;
        return plan;
    }
}
