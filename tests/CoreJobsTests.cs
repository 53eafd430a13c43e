// The Core jobs as the program joins them: DataHub in demo mode, the self-check, the event log,
// the energy verdict, the settings file, and the parsing and formatting rules they rest on.
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Obdavel.Scada.Core;
using Xunit;

namespace Obdavel.Scada.Tests;

/// <summary>
/// Checks the Core jobs without a server, each test feeding fixed input to a hub or static API and
/// checking the result. AppSettings and EventLog are static, so a value one test sets is still
/// there in the next.
/// </summary>
public class CoreJobsTests
{
    /// <summary>
    /// Mode is set before the hub is built so that InitAsync starts it in demo mode, as the first
    /// test asserts. Each demo test gets a fresh hub from here.
    /// </summary>
    private static async Task<DataHub> DemoHub()
    {
        AppSettings.Mode = "demo";
        var hub = new DataHub(DispatcherQueue.GetForCurrentThread());
        await hub.InitAsync();
        return hub;
    }

    [Fact]
    public async Task DemoModeShowsFiveWellsAndADepotThatMove()
    {
        var hub = await DemoHub();
        Assert.Equal(HubState.Demo, hub.State);
        hub.UseDemo();
        var s = hub.Sistem!;
        Assert.Equal(5, s.Kuyular.Count);
        Assert.NotEqual("", s.Depo.Ad);
        // A fixed timestamp means the two Apply calls differ only by the 3 s step, so the Hz
        // change comes from the time passed in.
        var t0 = new DateTime(2026, 10, 15, 12, 0, 0);
        hub.Demo.Apply(s, t0);
        var hz = s.Kuyular[0].Hz;
        hub.Demo.Apply(s, t0.AddSeconds(3));
        Assert.NotEqual(hz, s.Kuyular[0].Hz);
        // Seviye is nullable, and the -1 fallback lies outside 0..100, so a null level fails the
        // check.
        Assert.InRange(s.Depo.Seviye ?? -1, 0, 100);
    }

    [Fact]
    public async Task DemoCommandChangesTheDevice()
    {
        var hub = await DemoHub();
        // RefFor(0) is the first well. After the two commands the device must show manual mode and
        // a stopped inverter.
        var r = hub.RefFor(0);
        await hub.SendControlAsync(r, "well_mode", "set_manuel");
        await hub.SendControlAsync(r, "inverter", "inverter_kapat");
        var snap = await hub.GetDeviceAsync(r);
        Assert.True(snap.Ctl.IsManuel);
        Assert.False(snap.Live.Running);
    }

    [Fact]
    public async Task DemoEventsAndReport()
    {
        var hub = await DemoHub();
        Assert.NotEmpty(await hub.GetEventsAsync());
        // Two days ago through today, inclusive, is three daily rows. The total must match the sum
        // of the rows to three decimals.
        var rep = await hub.GetReportAsync(1, DateTime.Today.AddDays(-2), DateTime.Today);
        Assert.Equal(3, rep.Rows.Count);
        Assert.Equal(rep.Rows.Sum(x => x.TotalL), rep.TotalL, 3);
    }

    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, SelfTest.Run());

    /// <summary>
    /// Builds a one-well snapshot with its online and fault flags spliced into the JSON. With $$$,
    /// single braces stay literal and only {{{ }}} interpolates.
    /// </summary>
    private static SistemData Live(bool online, bool ariza) => SistemData.Parse(JsonNode.Parse($$$"""
        {"kuyular":[{"n":7,"ad":"Kuyu 7","tanimli":true,"demo":false,"deviceId":70,"online":{{{(online ? "true" : "false")}}},
          "ariza":{{{(ariza ? "true" : "false")}}},"arizaKisa":"OC"}],
         "depo":{"ad":"Ana Depo","tanimli":false}}
        """));

    [Fact]
    public void EventLogRecordsAChangeBetweenTwoLiveRounds()
    {
        // The first round sets the baseline, the second raises the fault and the third drops the
        // link. Read lists the newest first, and the fault title includes arizaKisa.
        EventLog.Observe(Live(true, false));
        EventLog.Observe(Live(true, true));
        EventLog.Observe(Live(false, true));
        var ev = EventLog.Read(10);
        Assert.Equal("Bağlantı koptu", ev[0].Title);
        Assert.Equal("Arıza: OC", ev[1].Title);
        Assert.Equal(70, ev[0].DeviceId);
        Assert.Equal("Kuyu 7", ev[0].Station);
    }

    private static EnergyMeter Meter(string v) => EnergyMeter.Parse(JsonNode.Parse(
        $$$"""{"ok":true,"v":[{{{v}}}],"hzAvg":50.0,"unbV":0.5,"running":false}"""))!;

    [Fact]
    public void EnergyVerdictForHealthyAndFaultyMeter()
    {
        // Three phases near 230 V give "ok". Dropping L2 to 120 V gives "bad", with the phase
        // named in the sub text.
        var ok = Meter("230,231,229");
        Assert.Equal("ok", EnergyAnalysis.Overall(ok, EnergyAnalysis.Analyze(ok)).Tone);
        var bad = Meter("230,120,231");
        var (tone, _, sub) = EnergyAnalysis.Overall(bad, EnergyAnalysis.Analyze(bad));
        Assert.Equal("bad", tone);
        Assert.Equal("Faz kaybı: L2", sub);
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        // PollSeconds is saved as 1 but reads back as 3. Mode and ServerUrl are changed before
        // Load, so matching values prove the file was read.
        AppSettings.Mode = "canli";
        AppSettings.PollSeconds = 1;
        AppSettings.ServerUrl = "http://localhost:5080/";
        AppSettings.Save();
        AppSettings.Mode = "demo";
        AppSettings.ServerUrl = AppSettings.DefaultServer;
        AppSettings.Load();
        Assert.Equal("canli", AppSettings.Mode);
        Assert.Equal(3, AppSettings.PollSeconds);
        Assert.Equal("http://localhost:5080/", AppSettings.ServerUrl);
    }

    [Fact]
    public void JReadsDefaultsAndStringNumbers()
    {
        // Numeric strings parse, and null or array values give null or the default. A number read
        // as a string gives its text, an array with a key gives "", and "1" counts as true.
        var n = JsonNode.Parse("""{"a":"41.2","b":null,"c":[1],"d":"1","e":12}""");
        Assert.Equal(41.2, J.Num(n, "a"));
        Assert.Null(J.Num(n, "b"));
        Assert.Null(J.Int(n, "c"));
        Assert.Equal("x", J.Str(null, "a", "x"));
        Assert.Equal("x", J.Str(n, "c", "x"));
        Assert.Equal("12", J.Str(n, "e"));
        Assert.Equal(0, J.Str(JsonNode.Parse("[1]"), "a").Length);
        Assert.True(J.Bool(n, "d"));
        Assert.Null(J.NBool(n, "b"));
    }

    [Fact]
    public void SistemParseTakesIdFromHrefAndKeepsNulls()
    {
        // DeviceId comes from the id in href, wherever that id sits, and a null href leaves it
        // null. Null readings stay null.
        var s = SistemData.Parse(JsonNode.Parse("""
            {"kuyular":[{"href":"detail-v2.php?bolum=kuyu&id=9","hz":null,"debi":"3.5"},{"href":null}],
             "depo":{"href":"detail-v2.php?id=15&bolum=depo","seviye":null,"klorBitti":null}}
            """));
        Assert.Equal(9, s.Kuyular[0].DeviceId);
        Assert.Null(s.Kuyular[0].Hz);
        Assert.Equal(3.5, s.Kuyular[0].Debi);
        Assert.Null(s.Kuyular[1].DeviceId);
        Assert.Equal(15, s.Depo.DeviceId);
        Assert.Null(s.Depo.KlorBitti);
        Assert.NotNull(SistemData.Parse(null).Depo);
    }

    [Fact]
    public void FmtEdgeCases()
    {
        // A dash stands for missing values. Litres below 10000 use dot grouping, and from 10000
        // they show as m³ with a decimal comma. Whole minutes make 59 s "0 dk", and Upper maps i
        // to İ.
        Assert.Equal("—", Fmt.N(double.NaN, 1));
        Assert.Equal("—", Fmt.Unit(null, 1, "Hz"));
        Assert.Equal("9.999 L", Fmt.Litre(9999));
        Assert.Equal("10,0 m³", Fmt.Litre(10000));
        Assert.Equal("—", Fmt.Sure(-1));
        Assert.Equal("0 dk", Fmt.Sure(59));
        Assert.Equal("İSTASYON", Fmt.Upper("istasyon"));
    }
}
