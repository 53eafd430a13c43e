// DataHub in live mode against the station stand-in, started in this process on a free loopback
// port: login, polling, device reads, commands, events, reports, a stale session and a lost server.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.UI.Dispatching;
using Obdavel.Scada.Core;
using Obdavel.Scada.Stubs.Station;
using Xunit;

namespace Obdavel.Scada.Tests;

/// <summary>
/// Runs DataHub against a StationServer started in this process on port 0, and the bound address is
/// read back from server.Urls. Setup clears the token and picks "canli" mode before building the
/// hub, so each test starts logged out, and those needing data call Login first. xUnit makes a new
/// instance per test, so each test gets its own server and hub, and the server is disposed
/// afterwards.
/// </summary>
public sealed class LiveHubTests : IAsyncLifetime
{
    private WebApplication server = null!;
    private DataHub hub = null!;
    private string url = "";

    public async Task InitializeAsync()
    {
        server = StationServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        url = server.Urls.First() + "/";
        AppSettings.Mode = "canli";
        AppSettings.ServerUrl = url;
        // With no stored token, InitAsync has no session to resume, so the hub starts LoggedOut.
        AppSettings.Token = null;
        hub = new DataHub(DispatcherQueue.GetForCurrentThread());
        await hub.InitAsync();
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    private async Task Login()
    {
        var (ok, msg) = await hub.LoginAsync(url, "admin", "admin123", true);
        Assert.True(ok, msg);
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndThenGoesLive()
    {
        Assert.Equal(HubState.LoggedOut, hub.State);
        // A wrong password must fail with a message and still allow the correct login that
        // follows. After that the hub is Live and Sistem already holds wells.
        var (ok, msg) = await hub.LoginAsync(url, "admin", "yanlis", true);
        Assert.False(ok);
        Assert.NotEqual("", msg);
        await Login();
        Assert.Equal(HubState.Live, hub.State);
        Assert.NotEmpty(hub.Sistem!.Kuyular);
        Assert.NotEqual("", hub.User!.Display);
    }

    [Fact]
    public async Task LiveWellAndCommandShowOnTheNextPoll()
    {
        await Login();
        var r = hub.RefFor(0);
        Assert.False(r.DemoSlot);
        var snap = await hub.GetDeviceAsync(r);
        Assert.Equal(r.DeviceId, snap.Device.Id);
        Assert.NotNull(snap.Energy);

        await hub.SendControlAsync(r, "well_mode", "set_manuel");
        // The new mode need not show on the first poll, so the loop polls up to 40 times at 50 ms
        // (about 2 s).
        for (int i = 0; i < 40 && hub.Sistem!.Kuyular[0].Mod != "manuel"; i++)
        {
            await Task.Delay(50);
            await hub.PollAsync();
        }
        Assert.Equal("manuel", hub.Sistem!.Kuyular[0].Mod);
        Assert.True((await hub.GetDeviceAsync(r)).Ctl.IsManuel);
    }

    [Fact]
    public async Task EventsMergeServerAndLocalLogAndReportCoversEachDay()
    {
        await Login();
        var r = hub.RefFor(0);
        await hub.SendControlAsync(r, "well_mode", "set_manuel");
        // Two local rounds for well 9 record a disconnect. GetEventsAsync must return it along
        // with server events for the commanded device, newest first, with a null At counted as
        // oldest.
        EventLog.Observe(SistemData.Parse(JsonNode.Parse("""{"kuyular":[{"n":9,"ad":"Yerel","tanimli":true,"online":true}]}""")));
        EventLog.Observe(SistemData.Parse(JsonNode.Parse("""{"kuyular":[{"n":9,"ad":"Yerel","tanimli":true,"online":false}]}""")));
        var ev = await hub.GetEventsAsync();
        Assert.Contains(ev, e => e.Station == "Yerel" && e.Title == "Bağlantı koptu");
        Assert.Contains(ev, e => e.DeviceId == r.DeviceId && e.Station != "Yerel");
        Assert.Equal(ev.OrderByDescending(e => e.At ?? DateTime.MinValue).Select(e => e.At), ev.Select(e => e.At));

        // The live report total is checked to one decimal, where the demo test uses three.
        var rep = await hub.GetReportAsync(r.DeviceId!.Value, DateTime.Today.AddDays(-2), DateTime.Today);
        Assert.Equal(3, rep.Rows.Count);
        Assert.Equal(rep.Rows.Sum(x => x.TotalL), rep.TotalL, 1);
    }

    [Fact]
    public async Task RefForMapsWellsAndTheDepotToTheirDevices()
    {
        await Login();
        // Index -1 selects the depot. An index equal to the well count is past the end and gives a
        // demo slot with no device.
        var depo = hub.RefFor(-1);
        Assert.True(depo.IsDepot);
        Assert.Equal(hub.Sistem!.Depo.DeviceId, depo.DeviceId);
        Assert.Equal("depo", depo.Bolum);
        var past = hub.RefFor(hub.Sistem.Kuyular.Count);
        Assert.True(past.DemoSlot);
        Assert.Null(past.DeviceId);
    }

    [Fact]
    public async Task ApiErrorsCarryTheServersTextAndStatus()
    {
        await Login();
        // A well-mode command sent to the depot returns 400 with the server's text. An unknown
        // path gives a generic message with the status, and GetBytesAsync raises the same
        // exception.
        var refused = await Assert.ThrowsAsync<ApiException>(() => hub.SendControlAsync(hub.RefFor(-1), "well_mode", "set_manuel"));
        Assert.Equal(400, refused.Status);
        Assert.Equal("Bu cihaz için geçersiz komut.", refused.Message);
        var missing = await Assert.ThrowsAsync<ApiException>(() => hub.Api.GetAsync("api/mobile/yok.php"));
        Assert.Equal("Sunucu hatası (404).", missing.Message);
        var file = await Assert.ThrowsAsync<ApiException>(() => hub.Api.GetBytesAsync("api/mobile/avatar.php?id=1"));
        Assert.Equal(404, file.Status);
    }

    [Fact]
    public async Task StaleTokenAtStartLogsOut()
    {
        // The server does not know this token, so InitAsync logs out and clears it.
        AppSettings.Token = "eski-oturum";
        var h = new DataHub(DispatcherQueue.GetForCurrentThread());
        await h.InitAsync();
        Assert.Equal(HubState.LoggedOut, h.State);
        Assert.Null(AppSettings.Token);
    }

    [Fact]
    public async Task StoppedServerTurnsOfflineAndKeepsTheLastData()
    {
        await Login();
        var last = hub.Sistem;
        // Once the server stops, a poll sets the hub Offline but keeps the same Sistem instance.
        await server.StopAsync();
        await hub.PollAsync();
        Assert.Equal(HubState.Offline, hub.State);
        Assert.Same(last, hub.Sistem);
    }
}
