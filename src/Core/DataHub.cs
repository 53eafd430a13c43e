/*
 * Keeps one shared system snapshot for the UI, filled either by polling the server or by
 * DemoEngine, and tells pages about changes through SistemChanged and StateChanged. InitAsync must
 * run first: it loads the server address and token, picks demo, logged-out or a first live poll,
 * and then starts both timers. Both timers always run on the same DispatcherQueue, and each tick
 * handler decides from the mode and State whether to act. Login, logout and mode switches reset
 * the snapshot and reuse PollAsync, whose polling flag keeps polls from overlapping. Device, event
 * and report calls go to the server for real devices and to DemoEngine for demo ones.
 */
using Microsoft.UI.Dispatching;

namespace Obdavel.Scada.Core;

/// <summary>
/// Application data hub. Single polling source for the system state;
/// in demo mode the same hub drives DemoEngine on the same DispatcherQueue,
/// so every page is mode-independent.
/// </summary>
public sealed class DataHub
{
    public ScadaApi Api => api;
    public SistemData? Sistem { get; private set; }
    public UserInfo? User { get; private set; }
    public HubState State { get; private set; }
    public DateTime? LastUpdate { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Any mode value other than "canli" counts as demo, so an unknown or missing value also
    /// selects demo mode.
    /// </summary>
    public bool IsDemoMode => AppSettings.Mode != "canli";

    public event Action? SistemChanged;
    public event Action? StateChanged;

    private readonly ScadaApi api = new();
    public DemoEngine Demo { get; } = new();
    public Perms Perms { get; private set; } = new();

    private readonly DispatcherQueue dq;
    private DispatcherQueueTimer? pollTimer;
    private DispatcherQueueTimer? demoTimer;
    private bool polling;

    public DataHub(DispatcherQueue dq)
    {
        this.dq = dq;
    }

    public async Task InitAsync(IProgress<string>? status = null)
    {
        // Credentials are loaded before the first poll because PollAsync uses whatever api holds
        // at that moment.
        api.BaseUrl = AppSettings.ServerUrl;
        api.Token = AppSettings.Token;

        if (IsDemoMode)
        {
            status?.Report("Demo verisi hazırlanıyor…");
            Sistem = Demo.CreateSistem();
            Perms = Perms.All;
            SetState(HubState.Demo);
            LastUpdate = DateTime.Now;
        }
        else if (string.IsNullOrEmpty(api.Token))
        {
            status?.Report("Oturum bulunamadı — giriş gerekiyor");
            Sistem = null;
            SetState(HubState.LoggedOut);
        }
        else
        {
            status?.Report("Sunucuya bağlanılıyor…");
            // first poll: failure flips to Offline, shell opens regardless
            await PollAsync();
        }
        StartTimers();
    }

    private void StartTimers()
    {
        // demo motion: 1 Hz, same dispatcher
        demoTimer ??= dq.CreateTimer();
        demoTimer.Interval = TimeSpan.FromSeconds(1);
        // Removing the handler before adding it keeps a second StartTimers call from subscribing
        // twice.
        demoTimer.Tick -= OnDemoTick;
        demoTimer.Tick += OnDemoTick;
        demoTimer.Start();

        // live poll
        pollTimer ??= dq.CreateTimer();
        // The interval is clamped to 3–60 seconds, so PollSeconds 1 gives 3 s and 120 gives 60 s.
        pollTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(AppSettings.PollSeconds, 3, 60));
        pollTimer.Tick -= OnPollTick;
        pollTimer.Tick += OnPollTick;
        pollTimer.Start();
    }

    private void OnDemoTick(DispatcherQueueTimer? s, object? e)
    {
        var sis = Sistem;
        // In live mode this tick also animates server data that is flagged Demo, but only while
        // State is Live.
        if (sis == null || !sis.Demo) return;
        if (IsDemoMode || State == HubState.Live)
        {
            Demo.Apply(sis, DateTime.Now);
            if (IsDemoMode) LastUpdate = DateTime.Now;
            SistemChanged?.Invoke();
        }
    }

    private async void OnPollTick(DispatcherQueueTimer? s, object? e)
    {
        if (IsDemoMode || State == HubState.LoggedOut) return;
        await PollAsync();
    }

    public void ApplyPollInterval()
    {
        // Before InitAsync there is no timer, so this call does nothing.
        if (pollTimer != null)
            pollTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(AppSettings.PollSeconds, 3, 60));
    }

    public async Task PollAsync()
    {
        // Timer ticks, refreshes and commands can all start a poll while another is still
        // awaiting, so the flag makes extra calls return at once.
        if (polling || IsDemoMode) return;
        polling = true;
        // A reply that arrives after a switch to demo mode, a logout or a new login is dropped,
        // so it can't overwrite the snapshot or the state those set.
        var token = api.Token;
        try
        {
            var (data, user, perms) = await api.SistemAsync();
            if (IsDemoMode || api.Token != token) return;
            // Server data flagged Demo is moved to the current demo time before pages see it.
            if (data.Demo) Demo.Apply(data, DateTime.Now);
            Sistem = data;
            User = user;
            Perms = perms;
            LastUpdate = DateTime.Now;
            EventLog.Observe(data);
            LastError = null;
            SetState(HubState.Live);
            SistemChanged?.Invoke();
        }
        catch (Exception) when (IsDemoMode || api.Token != token) { }
        catch (ApiException ex) when (ex.IsAuth)
        {
            Log.Write($"Oturum reddedildi: {ex.Message}");
            LastError = ex.Message;
            // A rejected session clears the token in memory and on disk, so the poll tick stops
            // until the user logs in again.
            AppSettings.Token = null;
            api.Token = null;
            AppSettings.Save();
            SetState(HubState.LoggedOut);
        }
        catch (Exception ex)
        {
            // Other failures leave the previous Sistem in place, so pages keep showing the last
            // data while State is Offline.
            LastError = ex.Message;
            Log.Write($"Yoklama hatası: {ex.Message}");
            SetState(HubState.Offline);
        }
        finally
        {
            polling = false;
        }
    }

    private void SetState(HubState s)
    {
        // StateChanged is raised on every call, including repeated states, except when the state
        // stays at the default value.
        var changed = State != s;
        State = s;
        if (changed) StateChanged?.Invoke();
        else if (s != default(HubState)) StateChanged?.Invoke();
    }

    public async Task<(bool ok, string msg)> LoginAsync(string serverUrl, string username,
        string password, bool remember)
    {
        AppSettings.ServerUrl = AppSettings.NormalizeUrl(serverUrl);
        api.BaseUrl = AppSettings.ServerUrl;
        // The old token is cleared so the login request is not sent with it.
        api.Token = null;
        try
        {
            var (token, user) = await api.LoginAsync(username.Trim(), password);
            api.Token = token;
            AppSettings.Token = token;
            AppSettings.Username = username.Trim();
            AppSettings.Remember = remember;
            // Mode must be live before PollAsync, or PollAsync would return at once in demo mode.
            AppSettings.Mode = "canli";          // login switches to Live
            AppSettings.Save();
            User = user;
            Log.Write($"Giriş başarılı: {user.Display} ({AppSettings.ServerUrl})");
            Sistem = null;
            // PollAsync handles its own errors, so login still reports success when this first
            // poll fails.
            await PollAsync();
            return (true, "Bağlandı — " + user.Display);
        }
        catch (Exception ex)
        {
            Log.Write($"Giriş başarısız: {ex.Message}");
            return (false, ex.Message);
        }
    }

    public void Logout()
    {
        AppSettings.Token = null;
        api.Token = null;
        AppSettings.Save();
        User = null;
        Sistem = null;
        SetState(HubState.LoggedOut);
        // SistemChanged is raised too, so pages showing the old snapshot can clear it.
        SistemChanged?.Invoke();
    }

    public void UseDemo()
    {
        AppSettings.Mode = "demo";
        AppSettings.Save();
        Sistem = Demo.CreateSistem();
        User = null;
        Perms = Perms.All;
        LastUpdate = DateTime.Now;
        SetState(HubState.Demo);
        SistemChanged?.Invoke();
    }

    public async Task UseLiveAsync()
    {
        AppSettings.Mode = "canli";
        AppSettings.Save();
        api.BaseUrl = AppSettings.ServerUrl;
        api.Token = AppSettings.Token;
        Sistem = null;
        // Without a saved token, only the logged-out state is shown.
        if (string.IsNullOrEmpty(api.Token)) { SetState(HubState.LoggedOut); SistemChanged?.Invoke(); return; }
        await PollAsync();
    }

    public async Task RefreshAsync()
    {
        // In demo mode a refresh runs one demo tick immediately instead of waiting for the timer.
        if (IsDemoMode) { OnDemoTick(demoTimer, new object()); return; }
        await PollAsync();
    }

    // -------------------------------------------------------------- device model

    /// <summary>Identity of a device (live-mapped slot or demo-only slot).</summary>
    public DeviceRef RefFor(int slot)
    {
        // A negative slot stands for the tank.
        if (slot < 0)
        {
            var d = Sistem?.Depo;
            // The device is treated as demo unless demo mode is off, the entry is explicitly not
            // Demo and its DeviceId is positive; a missing tank, a null DeviceId or an id of 0 all
            // count as demo.
            bool demo = IsDemoMode || d?.Demo != false || d?.DeviceId is not > 0;
            return new DeviceRef(demo ? null : d!.DeviceId, -1, "depo", demo);
        }
        // A slot past the end of the well list gives a null entry, so slot 5 with three wells
        // returns a demo reference with no DeviceId.
        KuyuSlot? k = Sistem != null && slot < Sistem.Kuyular.Count ? Sistem.Kuyular[slot] : null;
        bool demoS = IsDemoMode || k?.Demo != false || k?.DeviceId is not > 0;
        return new DeviceRef(demoS ? null : k!.DeviceId, slot, "kuyu", demoS);
    }

    /// <summary>Card data: fetched from the server for live devices, synthesized for demo devices.</summary>
    public async Task<DeviceSnapshot> GetDeviceAsync(DeviceRef r)
    {
        if (r.DemoSlot || r.DeviceId == null)
            return Demo.Snapshot(Sistem, r, DateTime.Now);
        return await api.CanliAsync(r.DeviceId.Value, r.Slot);
    }

    public async Task<string> SendControlAsync(DeviceRef r, string target, string action, int depotIndex = 0)
    {
        if (r.DemoSlot || r.DeviceId == null)
        {
            var msg = Demo.Command(r, target, action);
            if (Sistem != null && Sistem.Demo) { Demo.Apply(Sistem, DateTime.Now); SistemChanged?.Invoke(); }
            return msg;
        }
        var res = await api.ControlAsync(r.DeviceId.Value, target, action, depotIndex, r.Slot);
        Log.Write($"Komut: cihaz {r.DeviceId} {target}/{action} → {res}");
        // The poll is started but not awaited; if one is already running, it returns without
        // polling.
        _ = PollAsync();
        return res;
    }

    public async Task<List<EventItem>> GetEventsAsync()
    {
        if (IsDemoMode) return Demo.Events(DateTime.Now);
        var list = new List<EventItem>();
        // A server error is swallowed only when the local EventLog has at least one entry;
        // otherwise the exception reaches the caller.
        try { list.AddRange(await api.EventsAsync(120)); }
        catch (Exception ex) when (EventLog.Read(1).Count > 0)
        {
            Log.Write("Sunucu olayları alınamadı: " + ex.Message);
        }
        list.AddRange(EventLog.Read(400));
        // Server and local events are merged newest first, and entries without a time sort to the
        // end.
        return list.OrderByDescending(e => e.At ?? DateTime.MinValue).ToList();
    }

    public async Task<ReportData> GetReportAsync(int stationId, DateTime from, DateTime to)
    {
        // In demo mode a station id of zero or less falls back to station 1.
        if (IsDemoMode) return Demo.Report(Sistem, stationId > 0 ? stationId : 1, from, to);
        return await api.ReportAsync(stationId, from, to);
    }
}
