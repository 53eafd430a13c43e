/*
 * Turns one EnergyMeter reading into a list of EnergyFinding records, each toned ok, info, warn or
 * bad, and then folds that list into a one-line verdict. Analyze first checks that a meter exists,
 * answers and is fresh. It then rates supply voltage, recorded dips, voltage imbalance and
 * frequency, and, unless the pump is reported stopped, current balance, power factor, starting
 * current and neutral current. Overall takes the same meter and that list, ranks tones with Rank
 * and reports the worst finding's title.
 */
namespace Obdavel.Scada.Core;

/// <summary>
/// Tone is matched as a literal string by Rank and Overall, and any unknown tone ranks like ok.
/// </summary>
public sealed record EnergyFinding(string Tone, string Title, string Text, string Advice = "");

public static class EnergyAnalysis
{
    /// <summary>
    /// These are 230 V ±10 % and are used as strict bounds, so exactly 207 or 253 V still counts as
    /// normal.
    /// </summary>
    public const double VLow = 207, VHigh = 253; // işletme aralığı (% ±10)

    /// <summary>
    /// Null prints as a dash, so a missing phase still fits into the three-value messages.
    /// </summary>
    private static string N(double? v, int d = 1) => v is { } x ? x.ToString("N" + d, Fmt.TR) : "—";

    public static double? Max(IEnumerable<double?> v)
    {
        // Nulls are dropped, and an empty or all-null sequence returns null instead of throwing,
        // which is why callers pattern-match the result.
        var l = v.Where(x => x != null).Select(x => x!.Value).ToList();
        return l.Count > 0 ? l.Max() : null;
    }
    public static double? Min(IEnumerable<double?> v)
    {
        var l = v.Where(x => x != null).Select(x => x!.Value).ToList();
        return l.Count > 0 ? l.Min() : null;
    }

    // En kötü durum: bad > warn > info > ok.
    public static int Rank(string tone) => tone switch { "bad" => 3, "warn" => 2, "info" => 1, _ => 0 };

    // Saha cihazları için tek satırlık hüküm.
    public static (string Tone, string Text, string Sub) Overall(EnergyMeter m, List<EnergyFinding> f)
    {
        // A missing or failed meter gives "off" whatever the findings say.
        if (m == null || !m.Ok)
            return ("off", "VERİ YOK", "Enerji analizöründen ölçüm alınamıyor.");
        // OrderByDescending is stable, so among equal ranks the earliest-added finding wins, for
        // example the stale-reading warning over a voltage warning. An empty list leaves worst
        // null and falls to the normal branch, as info does.
        var worst = f.OrderByDescending(x => Rank(x.Tone)).FirstOrDefault();
        return worst?.Tone switch
        {
            "bad"  => ("bad",  "SORUN VAR",   worst.Title),
            "warn" => ("warn", "DİKKAT",      worst.Title),
            _      => ("ok",   "ENERJİ NORMAL", m.Running ? "Şebeke, akım ve frekans normal sınırlarda." : "Şebeke normal; pompa şu an çalışmıyor."),
        };
    }

    /// <summary>Şebeke kalitesi + (pompa çalışıyorsa) motor durum değerlendirmesi.</summary>
    public static List<EnergyFinding> Analyze(EnergyMeter m)
    {
        var findings = new List<EnergyFinding>();
        if (m == null)
        {
            findings.Add(new("info", "Bu kuyuda enerji analizörü yok",
                "Enerji ölçümleri cihazın kendi verilerinden gösteriliyor.", ""));
            return findings;
        }
        if (!m.Ok)
        {
            findings.Add(new("bad", "Analizör cevap vermiyor",
                "Cihaz enerji analizörüne ulaşamadı; değerler güncel değil.",
                "Analizörün enerjisini ve RS485 kablosunu kontrol edin."));
            return findings;
        }
        // 900 s is 15 minutes; a null age matches no pattern and gives no warning.
        if (m.AgeSec is > 900)
            findings.Add(new("warn", "Ölçüm eski", "Son ölçüm " + Fmt.Sure(m.AgeSec) + " önce alındı.",
                "Cihazın sunucu bağlantısını kontrol edin."));

        // --- ŞEBEKE GERİLİMİ ---
        var V = m.V; // [L1,L2,L3]
        // Nulls are ignored, so a phase with no reading neither triggers nor hides the low/high
        // check.
        double? vMin = Min(V), vMax = Max(V);

        // A phase below 150 V counts as lost, and a null phase does not. The messages index V[0]
        // to V[2], so V must hold three entries.
        var missing = V.Select((x, i) => (x, i)).Where(p => p.x != null && p.x!.Value < 150)
                       .Select(p => "L" + (p.i + 1)).ToList();
        // The range check runs only when no phase is lost; for example, 230, 120 and 231 V gives
        // "Faz kaybı: L2".
        if (missing.Count > 0 && missing.Count < 3)
            findings.Add(new("bad", "Faz kaybı: " + string.Join(", ", missing),
                string.Join(", ", missing) + " fazında gerilim yok. Motor iki fazla çalışırsa yanabilir.",
                "Sigortaları ve şebeke bağlantısını hemen kontrol edin."));
        else if (missing.Count == 3)
            findings.Add(new("bad", "Elektrik yok", "Üç fazda da gerilim yok.",
                "Şebeke kesintisi olabilir; elektrik idaresi / pano sigortaları."));
        else if ((vMin is < VLow) || (vMax is > VHigh))
            findings.Add(new("warn", (vMin is < VLow) ? "Şebeke gerilimi düşük" : "Şebeke gerilimi yüksek",
                $"Faz gerilimleri {N(V[0])} · {N(V[1])} · {N(V[2])} V. Normal aralık {VLow:0}–{VHigh:0} V.",
                "Uzun sürerse motoru korumak için pompa durdurulmalı; şebeke sağlayıcısına bildirin."));
        else
            findings.Add(new("ok", "Şebeke gerilimi normal",
                $"Faz gerilimleri {N(V[0])} · {N(V[1])} · {N(V[2])} V (normal {VLow:0}–{VHigh:0} V).", ""));

        // min/max kaydı: şu an normal olsa da geçmişte düşüş olmuş mu
        var hVmin = Min(m.VMin);
        // This is only reported while no phase is currently below 150 V.
        if (hVmin is { } hvm && hvm < VLow && missing.Count == 0)
            findings.Add(new("info", "Geçmişte gerilim düşüşü görülmüş",
                $"Kaydedilen en düşük faz gerilimi {N(hvm)} V (en yüksek {N(Max(m.VMax))} V). Kısa süreli düşüşler motoru zorlar.",
                "Sık tekrarlanırsa şebeke sağlayıcısına bildirin."));

        // Above 2 % gives warn and above 3 % gives bad, so 2.5 is warn and 3.4 is bad; a null
        // value is skipped.
        if (m.UnbV is > 2)
            findings.Add(new(m.UnbV is > 3 ? "bad" : "warn", "Gerilim dengesiz",
                "Fazlar arası gerilim farkı %" + N(m.UnbV) + ". %2 üzeri motoru ısıtır.", ""));

        // The frequency check is skipped when all three phases are lost.
        if (m.HzAvg is { } hz && (hz < 49.5 || hz > 50.5) && missing.Count < 3)
            findings.Add(new("warn", "Şebeke frekansı sınır dışında",
                "Frekans " + N(hz, 2) + " Hz (normal 49,5–50,5 Hz).", ""));

        // --- AKIM / MOTOR DURUMU ---
        if (m.Running == false)
        {
            // Only an explicit false stops here, so when Running is unknown the motor checks still
            // run.
            findings.Add(new("info", "Pompa çalışmıyor", "Motor şu an akım çekmiyor; güç ve güç faktörü değerleri pompa çalışınca anlam kazanır.", ""));
            return findings;
        }

        if (m.UnbI is { } ub)
        {
            // Above 10 % gives bad, above 5 % gives warn, otherwise ok; for example, 7.2 % gives
            // warn.
            if (ub > 10)
                findings.Add(new("bad", "Faz akımları dengesiz",
                    $"Fazlar arası akım farkı %{N(ub)} ({N(m.I[0])} · {N(m.I[1])} · {N(m.I[2])} A). Motor sargısı veya bağlantıda sorun olabilir.",
                    "Motor klemens ve kontaktör bağlantılarını kontrol ettirin."));
            else if (ub > 5)
                findings.Add(new("warn", "Faz akımlarında fark var",
                    $"Fazlar arası akım farkı %{N(ub)} ({N(m.I[0])} · {N(m.I[1])} · {N(m.I[2])} A). %5 altı idealdir.",
                    "Bir sonraki bakımda bağlantılar kontrol edilmeli."));
            else
                findings.Add(new("ok", "Faz akımları dengeli",
                    $"Motor üç fazdan eşit akım çekiyor ({N(m.I[0])} · {N(m.I[1])} · {N(m.I[2])} A, fark %{N(ub)}).", ""));
        }

        // A negative power factor on any of the first three phases takes the place of the total
        // power factor rating.
        var neg = m.Pf.Take(3).Select((x, i) => (x, i)).Where(p => p.x != null && p.x!.Value < 0).Select(p => "L" + (p.i + 1)).ToList();
        if (neg.Count > 0)
            findings.Add(new("bad", "Ölçüm bağlantısı ters olabilir",
                string.Join(" ve ", neg) + " fazında güç faktörü eksi görünüyor. Akım trafosu yönü veya faz sırası ters bağlanmış olabilir; bu yüzden güç ve enerji değerleri olduğundan düşük okunur.",
                "Analizörün akım trafosu (CT) yönlerini ve faz sırasını kontrol edin."));
        else if (m.PfTot is { } pf)
        {
            // For example, 0.93 gives info, and anything below 0.90 gives warn.
            if (pf >= 0.95) findings.Add(new("ok", "Güç faktörü iyi", "cos φ " + N(pf, 2) + " — çekilen elektrik verimli kullanılıyor.", ""));
            else if (pf >= 0.90) findings.Add(new("info", "Güç faktörü kabul edilebilir", "cos φ " + N(pf, 2) + ". 0,95 ve üzeri idealdir.", ""));
            else findings.Add(new("warn", "Güç faktörü düşük", "cos φ " + N(pf, 2) + ". 0,90'ın altında reaktif enerji cezası riski vardır.",
                "Kompanzasyon panosunu kontrol ettirin."));
        }

        // Requiring an average above 2 A keeps the ratio off a near-zero divisor. For example, 84
        // A over 12 A is 7.0 and rates ok, while 96 A over 12 A is 8 and rates warn.
        if (Max(m.IMax) is { } iMax && m.IAvg is > 2)
        {
            var r = iMax / m.IAvg.Value;
            findings.Add(r <= 7
                ? new("ok", "Kalkış akımı normal", $"Pompa çalışırken en yüksek {N(iMax, 0)} A görülmüş; çalışma akımının {N(r, 1)} katı (7 katına kadar normal).", "")
                : new("warn", "Kalkış akımı yüksek", $"En yüksek akım {N(iMax, 0)} A; çalışma akımının {N(r, 1)} katı.",
                    "Yol verme (yıldız-üçgen / soft starter) kontrol edilmeli."));
        }

        // This warns when the neutral current exceeds 20 % of the average phase current; for
        // example, with a 20 A average the limit is 4 A, so 5 A warns.
        if (m.IN is { } n && m.IAvg is > 2 && n > m.IAvg.Value * 0.2)
            findings.Add(new("warn", "Nötr akımı yüksek", "Nötr hattında " + N(n) + " A akım var.", "Faz yüklerini ve nötr bağlantısını kontrol edin."));

        return findings;
    }
}
