/*
 * Builds the main window's header in code at construction: a tab strip from a static table
 * filtered by App.Hub permissions, a right-hand group with the connection pill, last-update stamp,
 * clock, fullscreen button and user menu, and a device sub-bar. Go maps a string key to a page
 * type and navigates ContentFrame, and OnNavigated then decides which header parts and whether the
 * device bar stay visible. Hub StateChanged and SistemChanged events drive UpdateConn, which
 * repaints the pill, user name and avatar and rebuilds the tabs when permissions change.
 * Command-line arguments can choose a start page, force fullscreen, or save a snapshot and close.
 */
using Obdavel.Scada.Core;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Obdavel.Scada.Views;

// Ana pencere: SOL menü yok; üstte yatay sekme şeridi, altında cihaz şeridi,
// sağda bağlantı göstergesi, saat ve kullanıcı menüsü. Ekranlar arası geçişler animasyonlu.
public sealed partial class MainWindow : Window
{
    // Sekme şeridi içeriği — yönetici sekmesi (users/devices izni olan hesap) görebilir.
    private static readonly (string Key, string Text, string Icon, string Perm)[] nav =
    [
        ("basit",     "Cihaz durumu", "\uECA5", ""),
        ("scada",     "SCADA Ekranı", "\uE80F", ""),
        ("olaylar",   "Olaylar",      "\uEA8F", ""),
        ("param",     "Cihaz ayarları", "\uE9E9", ""),
        ("destek",    "Destek",        "\uE897", ""),
        ("yonetim",   "Yönetim",       "\uE912", "admin"),   // menü → Kullanıcılar / Cihaz ekle
        ("ayarlar",   "Ayarlar",       "\uE713", ""),
    ];

    /// <summary>
    /// Items of the "yonetim" dropdown, each filtered by its own Perm, so an account with only
    /// device rights sees only "Cihaz ekle".
    /// </summary>
    private static readonly (string Key, string Text, string Icon, string Perm)[] adminNav =
    [
        ("kullanicilar", "Kullanıcılar", "\uE716", "users"),
        ("cihazekle",    "Cihaz ekle",   "\uE710", "devices"),
    ];

    /// <summary>
    /// Tab key to button, refilled by every BuildNav; SetNavActive walks it to highlight one entry.
    /// </summary>
    private readonly Dictionary<string, Button> navButtons = new();
    private readonly List<TextBlock> navLabels = new();
    /// <summary>
    /// One-second timer driving Tick; it is started in the constructor and never stopped here.
    /// </summary>
    private readonly DispatcherQueueTimer clock;
    /// <summary>
    /// Created only when a --goruntu= argument is given; one-shot.
    /// </summary>
    private DispatcherQueueTimer? shotTimer;
    /// <summary>
    /// Last key passed to Go, so BuildNav can restore the highlight after a rebuild.
    /// </summary>
    private string current = "";
    /// <summary>
    /// "?" can never equal a PermSignature result, which is made of two bool strings.
    /// </summary>
    private string permSig = "?";

    /// <summary>
    /// True while the window is narrower than 1780; starts false, so a wide first layout causes no
    /// rebuild.
    /// </summary>
    private bool compact;

    /// <summary>
    /// These header parts are assigned in BuildRightTools during construction, before UpdateConn or
    /// Tick reads them.
    /// </summary>
    private Border connPill = null!;
    private Ellipse connDot = null!;
    private TextBlock connText = null!;
    private StackPanel updatedBox = null!;
    private TextBlock updatedText = null!;
    private TextBlock clockText = null!;
    private Button fsButton = null!;
    private DropDownButton userButton = null!;
    private TextBlock userName = null!;

    /// <summary>
    /// Either "basit" or "scada", whichever of the two was last opened; the Back button and the
    /// highlight for device sub-pages return to it.
    /// </summary>
    private string homeKey = "basit";
    private readonly TextBlock backLabel = new() { Text = "Cihaz durumu", FontWeight = FontWeights.Bold, FontSize = 13.5 };
    /// <summary>
    /// Info and demo flag from the last ShowDeviceBar call, used by OnNavigated to redraw the bar
    /// for ParamsPage and EnergyPage.
    /// </summary>
    private (DeviceInfo Info, bool Demo)? lastDevice;

    public MainWindow()
    {
        // Must run first: named XAML elements such as DragRegion, NavPanel and RightTools are null
        // until it has run.
        InitializeComponent();

        Title = "Rennevo SCADA — OBDAVEL Elektronik";
        // Content extends into the title bar; SetTitleBar limits dragging to DragRegion, so the
        // tab and tool buttons in the other columns stay clickable.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);                 // sürükle-bırak yalnız bunun üzerinde
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonForegroundColor = Ui.C("#0C1929");
        AppWindow.TitleBar.ButtonInactiveForegroundColor = Ui.C("#8A9AAB");
        AppWindow.TitleBar.ButtonHoverBackgroundColor = Ui.C("#E6F4F8");
        AppWindow.TitleBar.ButtonHoverForegroundColor = Ui.C("#0C1929");
        AppWindow.TitleBar.ButtonPressedBackgroundColor = Ui.C("#CFEFF6");
        // A failure to set the icon is swallowed and the window opens without it.
        try { AppWindow.SetIcon(AppInfo.AssetPath("app.ico")); } catch { }
        BrandLogo.Source = Ui.Img("logo-sembol.png");
        // BuildRightTools must come before Tick and UpdateConn below, since both write to the text
        // blocks and pill it creates.
        BuildRightTools();
        BuildNav();
        BuildSubBarBack();
        BuildAccelerators();

        // Açılışta tam ekran yerine önce büyümüş pencere; F11 ile her zaman tam ekrana geçilebilir.
        if (AppWindow.Presenter is OverlappedPresenter op) op.Maximize();
        // The window is maximized first, so leaving a start-up fullscreen returns to a maximized
        // frame through ToggleFullScreen, which also gives the button its exit icon and tooltip.
        if (AppSettings.StartFullScreen)
            ToggleFullScreen();
        // The caption buttons' inset changes with presenter and size, so the caption column is
        // recomputed on both.
        AppWindow.Changed += (_, e) => { if (e.DidPresenterChange || e.DidSizeChange) UpdateCaptionInset(); };
        Root.Loaded += (_, _) => UpdateCaptionInset();
        Root.SizeChanged += (_, _) => UpdateCompact();

        clock = DispatcherQueue.CreateTimer();
        clock.Interval = TimeSpan.FromSeconds(1);
        clock.Tick += (_, _) => Tick();
        clock.Start();
        // Called once by hand so the clock does not show "--:--:--" for the first second.
        Tick();

        App.Hub.StateChanged += UpdateConn;
        App.Hub.SistemChanged += UpdateConn;
        // Initial paint; the hub events only fire on later changes.
        UpdateConn();

        ContentFrame.Navigated += OnNavigated;
        // Marking the failure handled keeps the navigation exception from propagating; only a log
        // line is written.
        ContentFrame.NavigationFailed += (_, e) =>
        {
            Log.Write($"Sayfa açılamadı ({e.SourcePageType?.Name}): {e.Exception}");
            e.Handled = true;
        };
        // Oturum yoksa ve demo değilse → giriş ekranı.
        Go(App.Hub.State != HubState.LoggedOut
           || Environment.GetCommandLineArgs().Any(a => a.StartsWith("--sayfa"))
            ? "basit" : "giris");
        // Queued after Root loads, so a page chosen by arguments replaces the start page set just
        // above. When any "--sayfa" argument exists, that start page is "basit" even while logged
        // out.
        Root.Loaded += (_, _) => DispatcherQueue.TryEnqueue(OpenFromArgs);
        // Runs on every close, including the Close calls from the user menu and the snapshot
        // timer.
        Closed += (_, _) => { AppSettings.Save(); Log.Write("Uygulama kapatıldı"); };
    }

    /// <summary>
    /// An empty or unknown permission string is always allowed; "admin" needs either of the two
    /// management rights.
    /// </summary>
    private static bool Allowed(string perm) => perm switch
    {
        "users" => App.Hub.Perms.ManageUsers,
        "devices" => App.Hub.Perms.ManageDevices,
        // Yönetim menüsü: iki alt seçenekten en az biri
        "admin" => App.Hub.Perms.ManageUsers || App.Hub.Perms.ManageDevices,
        _ => true,
    };

    /// <summary>İzin imzası değişince menüyü yeniden kur (kullanıcı gelip geçince).</summary>
    private static string PermSignature()
    {
        // For example ManageUsers true and ManageDevices false gives "TrueFalse", so a change in
        // either flag changes the signature.
        var p = App.Hub.Perms;
        return $"{p.ManageUsers}{p.ManageDevices}";
    }

    /// <summary>
    /// Rebuilds every tab button from scratch, dropping the old buttons together with their
    /// handlers. It runs at start, when compact mode flips and when the permission signature
    /// changes.
    /// </summary>
    private void BuildNav()
    {
        permSig = PermSignature();
        NavPanel.Children.Clear();
        navButtons.Clear();
        navLabels.Clear();
        foreach (var (key, text, icon, perm) in nav)
        {
            // Tabs whose permission is missing are not created at all, so they are absent from
            // navButtons too.
            if (!Allowed(perm)) continue;
            var sp = new StackPanel
            {
                Orientation = compact ? Orientation.Vertical : Orientation.Horizontal,
                Spacing = compact ? 2 : 8,
            };
            // Compact mode stacks the icon above an 11-point label and makes the button 50 high
            // instead of 40, trading width for height.
            var ic = Ui.Icon(icon, compact ? 15 : 14);
            ic.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Children.Add(ic);
            var lbl = new TextBlock
            {
                Text = text,
                FontSize = compact ? 11 : 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            navLabels.Add(lbl);
            sp.Children.Add(lbl);

            Button button;
            // The Yönetim flyout is filled here, so its items follow the permissions only as of
            // the last BuildNav; UpdateConn reruns it when they change.
            if (key == "yonetim")
            {
                // Yönetim → altındaki sayfalara açılan alt menü
                var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
                foreach (var (mk, mText, mIcon, mPerm) in adminNav)
                {
                    if (!Allowed(mPerm)) continue;
                    var mi = new MenuFlyoutItem
                    {
                        Text = mText,
                        Icon = new FontIcon { Glyph = mIcon },
                    };
                    // Each deconstructed foreach variable is fresh per iteration, so every item's
                    // lambda navigates to its own key.
                    mi.Click += (_, _) => Go(mk);
                    menu.Items.Add(mi);
                }
                button = new DropDownButton { Flyout = menu };
            }
            else
            {
                button = new Button();
                button.Click += (_, _) => Go(key);
            }
            button.Content = sp;
            button.Height = compact ? 50 : 40;
            button.Padding = new Thickness(compact ? 8 : 14, 0, compact ? 8 : 14, 0);
            ToolTipService.SetToolTip(button, text);
            button.CornerRadius = new CornerRadius(11);
            button.BorderThickness = new Thickness(1);
            button.Tag = key;
            Ui.Paint(button, "#00000000", "#475A6E", "#00000000", "#EEF6FA", "#0C1929");
            button.UseSystemFocusVisuals = false;
            // The indexer overwrites instead of throwing, which is why keys in nav must stay
            // distinct for each tab to be reachable.
            navButtons[key] = button;
            NavPanel.Children.Add(button);
        }
        // Reapplies the highlight of the open page to the newly created buttons.
        SetNavActive(current);
    }

    /// <summary>Pencere daralınca sekmeler simgenin altında küçük yazılı dikey kipe geçer;
    /// çok dar pencerede son güncelleme kutusu gizlenir.</summary>
    private void UpdateCompact()
    {
        // Example: at width 1600 the tabs are compact and the update stamp stays visible; at 1400
        // the stamp is hidden as well. BuildNav runs only when the 1780 line is crossed, so
        // resizing within a band costs no rebuild.
        double w = Root.ActualWidth;
        bool narrow = w < 1780;
        updatedBox.Visibility = w < 1500 ? Visibility.Collapsed : Visibility.Visible;
        if (narrow == compact) return;
        compact = narrow;
        BuildNav();
    }

    private void SetNavActive(string key)
    {
        // Sub-page keys highlight their owning tab: device and energy pages mark homeKey, admin
        // pages mark "yonetim". Keys with no tab, such as "hesap" or "giris", leave every tab
        // unhighlighted.
        var target = key switch
        {
            "cihaz" or "enerji" => homeKey,          // alt sekmelerde ana sekme işaretli kalır
            "kullanicilar" or "cihazekle" => "yonetim",
            _ => key,
        };
        foreach (var (k, b) in navButtons)
        {
            bool on = k == target;
            Ui.SetLook(b, on ? "#ECFEFF" : "#00000000",
                       on ? "#0E7490" : "#475A6E",
                       on ? "#3D0891B2" : "#00000000");
        }
    }

    private void BuildRightTools()
    {
        // The pill shows "DEMO" only until UpdateConn, called later in the constructor, repaints
        // it for the real state.
        var (pill, dot, txt) = Ui.Pill("DEMO");
        connPill = pill; connDot = dot; connText = txt;
        RightTools.Children.Add(connPill);

        // Son yenileme damgası.
        updatedBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
        updatedBox.Children.Add(Ui.Text("SON GÜNCELLEME", 9.5, FontWeights.Bold, "#5A6B7D", 60));
        updatedText = Ui.Text("—", 12.5, FontWeights.SemiBold, "#0C1929");
        updatedText.FontFamily = Ui.Mono;
        updatedBox.Children.Add(updatedText);
        RightTools.Children.Add(updatedBox);

        clockText = Ui.Text("--:--:--", 17, FontWeights.Bold, "#0C1929");
        clockText.FontFamily = Ui.Mono;
        clockText.VerticalAlignment = VerticalAlignment.Center;
        clockText.Margin = new Thickness(6, 0, 4, 0);
        RightTools.Children.Add(clockText);

        fsButton = new Button { Width = 40, Height = 40 };
        fsButton.Padding = new Thickness(0);
        fsButton.CornerRadius = new CornerRadius(11);
        fsButton.BorderThickness = new Thickness(1);
        fsButton.Content = Ui.Icon("\uE740");
        Ui.Paint(fsButton, "#FFFFFF", "#0C1929", "#DBE7F1", "#EEF4F8", "#0C1929");
        ToolTipService.SetToolTip(fsButton, "Tam ekran (F11)");
        fsButton.Click += (_, _) => ToggleFullScreen();
        RightTools.Children.Add(fsButton);

        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // userAvatar is set by its field initializer, which runs before the constructor body, so
        // it already exists here.
        who.Children.Add(userAvatar);
        userName = new TextBlock
        {
            Text = "Demo",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            MaxWidth = 170,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        who.Children.Add(userName);
        userButton = new DropDownButton
        {
            Content = who,
            Height = 40,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(6, 0, 10, 0),
            Background = Ui.B("#FFFFFF"),
            BorderBrush = Ui.B("#DBE7F1"),
            Flyout = BuildUserMenu(),
        };
        RightTools.Children.Add(userButton);
    }

    /// <summary>Kullanıcı menüsü (Hesabım / Ayarlar / Demo-Canlı / Oturumu kapat / Tam ekran / Çıkış).</summary>
    private MenuFlyout BuildUserMenu()
    {
        var menu = new MenuFlyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
        };
        // Clearing and refilling on each Opening makes the labels and items match the hub state
        // and fullscreen state at the moment of opening.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();

            // Disabled header line: "Demo modu" in the Demo state, otherwise the user's display
            // name, or "Oturum yok" when it is null or empty.
            menu.Items.Add(new MenuFlyoutItem
            {
                Text = App.Hub.State == HubState.Demo ? "Demo modu"
                     : (App.Hub.User?.Display is { Length: > 0 } d ? d : "Oturum yok"),
                Icon = new FontIcon { Glyph = "\uE77B" },
                IsEnabled = false,
            });
            menu.Items.Add(new MenuFlyoutSeparator());

            // "Hesabım" only appears outside demo mode with a session.
            if (!App.Hub.IsDemoMode && App.Hub.State != HubState.LoggedOut)
            {
                var acc = new MenuFlyoutItem
                {
                    Text = "Hesabım",
                    Icon = new FontIcon { Glyph = "\uE779" },
                };
                acc.Click += (_, _) => Go("hesap");
                menu.Items.Add(acc);
            }
            var settings = new MenuFlyoutItem
            {
                Text = "Ayarlar",
                Icon = new FontIcon { Glyph = "\uE713" },
            };
            settings.Click += (_, _) => Go("ayarlar");
            menu.Items.Add(settings);

            if (App.Hub.IsDemoMode)
            {
                var live = new MenuFlyoutItem
                {
                    Text = "Canlı sisteme bağlan",
                    Icon = new FontIcon { Glyph = "\uE703" },
                };
                // Navigation waits for UseLiveAsync to finish; if the hub is still logged out
                // afterwards, the login page opens instead of homeKey.
                live.Click += async (_, _) =>
                {
                    await App.Hub.UseLiveAsync();
                    Go(App.Hub.State == HubState.LoggedOut ? "giris" : homeKey);
                };
                menu.Items.Add(live);
            }
            else
            {
                // Outside demo mode the menu offers the switch to demo, plus "Oturumu kapat" only
                // while a session exists.
                var demo = new MenuFlyoutItem
                {
                    Text = "Demo moduna geç",
                    Icon = new FontIcon { Glyph = "\uE768" },
                };
                demo.Click += (_, _) => { App.Hub.UseDemo(); Go(homeKey); };
                menu.Items.Add(demo);

                if (App.Hub.State != HubState.LoggedOut)
                {
                    var logout = new MenuFlyoutItem
                    {
                        Text = "Oturumu kapat",
                        Icon = new FontIcon { Glyph = "\uF3B1" },
                    };
                    logout.Click += (_, _) => { App.Hub.Logout(); Go("giris"); };
                    menu.Items.Add(logout);
                }
            }

            menu.Items.Add(new MenuFlyoutSeparator());

            var fs = new MenuFlyoutItem
            {
                Text = IsFullScreen ? "Tam ekrandan çık (F11)" : "Tam ekran (F11)",
                Icon = new FontIcon { Glyph = IsFullScreen ? "\uE73F" : "\uE740" },
            };
            fs.Click += (_, _) => ToggleFullScreen();
            menu.Items.Add(fs);

            var exit = new MenuFlyoutItem
            {
                Text = "Uygulamadan çık",
                Icon = new FontIcon { Glyph = "\uE7E8" },
            };
            // Close raises Closed, which saves settings and logs the exit.
            exit.Click += (_, _) => Close();
            menu.Items.Add(exit);
        };
        return menu;
    }

    private void BuildSubBarBack()
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(Ui.Icon("\uE72B", 13));
        sp.Children.Add(backLabel);
        BackButton.Content = sp;
        BackButton.BorderThickness = new Thickness(1);
        Ui.Paint(BackButton, "#FFFFFF", "#0C1929", "#DBE7F1", "#EEF4F8", "#0C1929");
        // Back always returns to homeKey; Go keeps backLabel's text in step with it.
        BackButton.Click += (_, _) => Go(homeKey);
    }

    private void BuildAccelerators()
    {
        // The shortcuts live on Root, so they act wherever focus is inside the window content.
        AddAccelerator(VirtualKey.F11, ToggleFullScreen);
        // Escape only leaves fullscreen and does nothing in a normal window.
        AddAccelerator(VirtualKey.Escape, () => { if (IsFullScreen) ToggleFullScreen(); });
        // The refresh task is discarded, so the key handler returns without waiting for it.
        AddAccelerator(VirtualKey.F5, () => _ = App.Hub.RefreshAsync());
        // Hidden keeps the shortcut keys from being added to tooltips.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    private void AddAccelerator(VirtualKey key, Action act)
    {
        var accelerator = new KeyboardAccelerator { Key = key };
        accelerator.Invoked += (_, e) =>
        {
            act();
            // Marking the event handled stops the key from reaching further handlers.
            e.Handled = true;
        };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    private void Tick()
    {
        clockText.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Maps hub state to pill tone, label and tooltip; every state not listed, including Demo,
    /// shows a "warn" pill reading "DEMO".
    /// </summary>
    private void UpdateConn()
    {
        var hub = App.Hub;
        var (tone, label) = hub.State switch
        {
            HubState.Live => ("ok", "CANLI"),
            HubState.Offline => ("bad", "BAĞLANTI YOK"),
            HubState.LoggedOut => ("warn", "GİRİŞ GEREKLİ"),
            _ => ("warn", "DEMO"),
        };
        Ui.PillTone(connPill, connDot, connText, tone, label);
        ToolTipService.SetToolTip(connPill, hub.State switch
        {
            HubState.Live => "Sunucu: " + AppSettings.ServerUrl,
            HubState.Offline => "Sunucuya ulaşılamıyor: " + hub.LastError + "\nSon veriler gösteriliyor; otomatik yeniden denenir.",
            HubState.LoggedOut => "Canlı mod için Ayarlar'dan giriş yapın.",
            _ => "Demo verisi — gerçek cihaza komut gönderilmez.",
        });
        // A missing LastUpdate shows an em dash.
        updatedText.Text = hub.LastUpdate?.ToString("HH:mm:ss") ?? "—";
        // Name precedence: "Demo" in the Demo state, otherwise the display name, then the saved
        // username, then "Giriş yap".
        userName.Text = hub.State != HubState.Demo
            ? (hub.User?.Display is { Length: > 0 } d ? d : AppSettings.Username is { Length: > 0 } u ? u : "Giriş yap")
            : "Demo";
        RefreshAvatar();
        // Example: logging in as an account with ManageUsers changes the signature from
        // "FalseFalse" to "TrueFalse", and the rebuild adds the Yönetim tab.
        if (PermSignature() != permSig) BuildNav();
    }

    // ---- tam ekran ----
    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    public void ToggleFullScreen()
    {
        // Leaving fullscreen always ends maximized, not at any earlier window size.
        if (IsFullScreen)
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            if (AppWindow.Presenter is OverlappedPresenter op) op.Maximize();
        }
        else
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        }
        fsButton.Content = Ui.Icon(IsFullScreen ? "\uE73F" : "\uE740");
        ToolTipService.SetToolTip(fsButton, IsFullScreen ? "Tam ekrandan çık (F11 / Esc)" : "Tam ekran (F11)");
        // Fullscreen removes the caption buttons, so the reserved column must change with it.
        UpdateCaptionInset();
    }

    /// <summary>Normal modda başlık çubuğunun SAĞ kenar boşluğu kadar genişlet — sayfa/sekme
    /// yataydaki saat/profil bloğu pencere düğmelerinin altına taşmasın.</summary>
    private void UpdateCaptionInset()
    {
        // Fullscreen shows no caption buttons, so only a 14-wide margin is kept.
        if (IsFullScreen) { CaptionCol.Width = new GridLength(14); return; }
        // Root.XamlRoot null'sa (henüz bağlanmamış) 1.0 varsay.
        double k = Root.XamlRoot?.RasterizationScale ?? 1;
        // RightInset is in physical pixels; dividing by the rasterization scale gives layout
        // units. Example: 276 px at scale 1.5 gives 184, so the column becomes 192.
        double right = AppWindow.TitleBar.RightInset / k; // DPI farkında dp
        // An inset of 10 or less falls back to 146, the width set in XAML.
        CaptionCol.Width = new GridLength(right > 10 ? right + 8 : 146);
    }

    // ---- navigasyon ----
    /// <summary>Anahtara karşılık gelen sayfaya geçer; durum/SCADA seçimi geri dönüş
    /// sekmesi olarak hatırlanır.</summary>
    public void Go(string key, object? param = null)
    {
        // Any key not listed opens ScadaPage.
        Type page = key switch
        {
            "giris" => typeof(LoginPage),
            "basit" => typeof(DurumPage),
            "scada" => typeof(ScadaPage),
            "olaylar" => typeof(EventsPage),
            "hesap" => typeof(AccountPage),
            "kullanicilar" => typeof(UsersPage),
            "cihazekle" => typeof(DeviceAddPage),
            "ayarlar" => typeof(SettingsPage),
            "cihaz" => typeof(DevicePage),
            "param" => typeof(ParamsPage),
            "enerji" => typeof(EnergyPage),
            "destek" => typeof(SupportPage),
            _ => typeof(ScadaPage),
        };
        // Only these two keys become the home tab; device and admin pages leave homeKey unchanged.
        if (key is "basit" or "scada")
        {
            homeKey = key;
            backLabel.Text = key == "basit" ? "Cihaz durumu" : "SCADA Ekranı";
        }
        current = key;
        SetNavActive(key);
        // Navigates even when key equals current, so pressing the open tab loads the page again
        // with the entrance animation.
        ContentFrame.Navigate(page, param, new EntranceNavigationTransitionInfo());
    }

    /// <summary>
    /// Device pages are reached through Go, with the DeviceRef as navigation parameter.
    /// </summary>
    public void OpenDevice(DeviceRef r) => Go("cihaz", r);

    // ---- otomasyon: launch argümanları — sunum ve doğrulama için ----
    // --goruntu=<dosya.png>  : açıldıktan birkaç sn sonra pencere görüntüsünü kaydet, kapat
    // --sayfa=<anahtar>      : belirtilen sayfaya git (basit|scada|kuyu:3|depo|hesap|giris|olaylar|ayarlar|destek)
    public Task SaveSnapshotAsync(string path) => Ui.SaveSnapshotAsync(Root, path);

    /// <summary>
    /// Order matters: fullscreen is applied first, the snapshot timer fires 4 seconds later and
    /// then closes the window, and the page from --sayfa is opened in between so the snapshot shows
    /// it.
    /// </summary>
    private void OpenFromArgs()
    {
        var args = Environment.GetCommandLineArgs();
        // "--tam-ekran" must match exactly and is case-sensitive, unlike the two prefix arguments
        // below.
        if (args.Contains("--tam-ekran") && !IsFullScreen) ToggleFullScreen();
        var shot = args.FirstOrDefault(a => a.StartsWith("--goruntu=", StringComparison.OrdinalIgnoreCase));
        // Slicing at 10 removes the "--goruntu=" prefix; an empty remainder starts no timer.
        var shotPath = shot is null ? null : shot[10..];
        if (!string.IsNullOrEmpty(shotPath))
        {
            shotTimer = DispatcherQueue.CreateTimer();
            shotTimer.Interval = TimeSpan.FromSeconds(4);
            shotTimer.IsRepeating = false;
            shotTimer.Tick += async (_, _) =>
            {
                await SaveSnapshotAsync(shotPath);
                Close();
            };
            shotTimer.Start();
        }
        var p = args.FirstOrDefault(a => a.StartsWith("--sayfa=", StringComparison.OrdinalIgnoreCase));
        // Slicing at 8 removes the "--sayfa=" prefix, and the value is lowercased before matching.
        var sayfa = p is null ? null : p[8..].ToLowerInvariant();
        if (string.IsNullOrEmpty(sayfa)) return;
        // "depo" opens the device for RefFor(-1).
        if (sayfa == "depo") { OpenDevice(App.Hub.RefFor(-1)); return; }   // depo ayrı bir cihazıdır
        // The number is 1-based: "kuyu:3" opens RefFor(2). A non-number or a value below 1 falls
        // through to the check at the end, which does not match, so nothing opens.
        if (sayfa.StartsWith("kuyu:") && int.TryParse(sayfa[5..], out var g) && g >= 1)
        { OpenDevice(App.Hub.RefFor(g - 1)); return; }
        // The energy page is opened directly with Bolum "enerji", without first showing the device
        // page.
        if (sayfa.StartsWith("enerji:") && int.TryParse(sayfa[7..], out var ge) && ge >= 1)
        { Go("enerji", App.Hub.RefFor(ge - 1) with { Bolum = "enerji" }); return; }
        if (sayfa.StartsWith("param:") && int.TryParse(sayfa[6..], out var gp))
        {
            var r = App.Hub.RefFor(gp - 1);
            // The device page opens first and the parameters page is queued after it, so if the
            // device page filled the device bar, OnNavigated can redraw it from lastDevice.
            OpenDevice(r);                                      // önce Durum, ayarlar ikinci planda
            DispatcherQueue.TryEnqueue(() => Go("param", r with { Bolum = "param" }));
            return;
        }
        // Only these plain keys are accepted; any other value is ignored and the start page stays.
        if (sayfa is "basit" or "scada" or "param" or "hesap" or "giris"
            or "olaylar" or "ayarlar" or "destek" or "kullanicilar" or "cihazekle")
            Go(sayfa);
    }

    private void OnNavigated(object sender, NavigationEventArgs e)
    {
        Log.Write("Sayfa: " + e.SourcePageType.Name);
        // The login page hides the brand, tabs, right tools and device bar and switches to the
        // dark title-bar colors; every other page restores the light ones.
        bool login = e.Content is LoginPage;
        RightTools.Visibility = Brand.Visibility = NavPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        SetLoginChrome(login);
        if (login) { SubBar.Visibility = Visibility.Collapsed; return; }
        // Params/Energy sayfalarında son açılan cihazın şeridi yeniden gösterilir
        if (e.Content is ParamsPage or EnergyPage
            && e.Parameter is DeviceRef pr && (pr.Bolum is "param" or "enerji")
            && lastDevice is { } last)
        { ShowDeviceBar(last.Info, pr, last.Demo); return; }
        // The bar is left as it is for DevicePage; for every other page that did not match above,
        // it is hidden.
        if (e.Content is DevicePage) return;   // DevicePage kendi üst barını yazıyor
        SubBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Cihaz şeridi: seçilen cihazın adı, kodu ve bölüm sekmeleri.</summary>
    public void ShowDeviceBar(DeviceInfo info, DeviceRef r, bool demo)
    {
        // An empty name falls back to "Ana Depo" for the depot, otherwise to the 1-based slot
        // number, so Slot 2 becomes "Kuyu 3".
        DevName.Text = info.Name == "" ? (r.IsDepot ? "Ana Depo" : $"Kuyu {r.Slot + 1}") : info.Name;
        DevCode.Text = info.Code;
        DevCodeChip.Visibility = info.Code == "" ? Visibility.Collapsed : Visibility.Visible;
        DevDemoChip.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
        SubTabs.Children.Clear();
        // Kuyu → Kuyu/Enerji; Depo → Depo; ikisinde de Cihaz ayarları
        var tabs = new List<(string Key, string Text, string Icon)>();
        // A depot, or any ref whose Bolum is "depo", gets a single Depo tab; otherwise Kuyu and
        // Enerji. Cihaz ayarları is added in both cases.
        if (r.IsDepot || r.Bolum == "depo")
            tabs.Add(("depo", "Depo", "tank.png"));
        else
        {
            tabs.Add(("kuyu", "Kuyu", "pompa.png"));
            tabs.Add(("enerji", "Enerji", "\uE945"));
        }
        // param = kuyu VEYA depo parametreleri (kind'e göre) — eski Depo kipinde de görünsün
        tabs.Add(("param", "Cihaz ayarları", "\uE9E9"));
        foreach (var (key, text, icon) in tabs)
        {
            // The tab whose key equals r.Bolum is drawn active, with a 3-wide bottom border in the
            // accent color.
            bool on = key == r.Bolum;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Icon strings ending in ".png" load as images; anything else is drawn as a font
            // glyph.
            content.Children.Add(icon.EndsWith(".png")
                ? new Image { Source = Ui.Img(icon), Width = 22, Height = 22, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform }
                : Ui.Icon(icon));
            content.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold });
            var b = new Button
            {
                Content = content,
                Height = 53,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(0),
                BorderThickness = new Thickness(0, 0, 0, 3),
            };
            Ui.Paint(b, "#00000000",
                     on ? "#0E7490" : "#5A6B7D", "#00000000",
                     "#0F0891B2", "#0C1929");
            b.BorderBrush = on ? Ui.B("#0891B2") : Ui.B("#00000000");
            b.Click += (_, _) =>
            {
                // Clicking the active tab does nothing. "param" and "enerji" open their own pages,
                // while "kuyu" and "depo" reopen the device page with that section, always for the
                // r captured in this call.
                if (key == r.Bolum) return;
                if (key is "param" or "enerji") Go(key, r with { Bolum = key });
                else OpenDevice(r with { Bolum = key });
            };
            SubTabs.Children.Add(b);
        }
        // Stored after the tabs are built so OnNavigated can rebuild the same bar for the
        // parameters and energy pages.
        lastDevice = (info, demo);
        SubBar.Visibility = Visibility.Visible;
    }

    private void SetLoginChrome(bool on)
    {
        // Giriş ekranı: koyu başlık çubuğu ve açık renkli pencere düğmeleri;
        // diğer ekranlarda açık başlık çubuğu.
        HeaderBar.Background = Ui.B(on ? "#081634" : "#EBFFFFFF");
        HeaderBar.BorderBrush = Ui.B(on ? "#00000000" : "#5E94B2CC");
        var tb = AppWindow.TitleBar;
        tb.ButtonForegroundColor = on ? Microsoft.UI.Colors.White : Ui.C("#0C1929");
        tb.ButtonInactiveForegroundColor = on ? Ui.C("#99FFFFFF") : Ui.C("#8A9AAB");
        tb.ButtonHoverBackgroundColor = on ? Ui.C("#26FFFFFF") : Ui.C("#E6F4F8");
        tb.ButtonHoverForegroundColor = on ? Microsoft.UI.Colors.White : Ui.C("#0C1929");
        tb.ButtonPressedBackgroundColor = on ? Ui.C("#40FFFFFF") : Ui.C("#CFEFF6");
    }

    /// <summary>Profil simgesi: kullanıcı, avatar seçimi, ad veya demo kipi değişince yeniden çizilir.</summary>
    private readonly Grid userAvatar = new() { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// "?" never equals a built key, which always contains "|", so the first RefreshAvatar always
    /// draws.
    /// </summary>
    private string avatarKey = "?";

    public void RefreshAvatar()
    {
        // Redraws only when user id, avatar number, shown name or demo flag changes; demo mode
        // always passes avatar 0.
        var u = App.Hub.User;
        string nick = App.Hub.State != HubState.Demo
            ? (u?.Display is { Length: > 0 } d ? d : AppSettings.Username is { Length: > 0 } un ? un : "?")
            : "Demo";
        var key = $"{u?.Id}|{u?.Avatar}|{nick}|{App.Hub.IsDemoMode}";
        if (key == avatarKey) return;
        avatarKey = key;
        userAvatar.Children.Clear();
        userAvatar.Children.Add(Avatars.View(u?.Id ?? 0, App.Hub.IsDemoMode ? 0 : u?.Avatar ?? 0, nick, 28));
    }

    /// <summary>Kullanıcı sayfasından: kaydedilen avatar hemen tepede.</summary>
    public void SetOwnAvatar(int ver)
    {
        // Writes the new number into the in-memory user so the avatar key changes and
        // RefreshAvatar redraws; without a user only the refresh runs.
        if (App.Hub.User is { } u) u.Avatar = ver;
        RefreshAvatar();
    }

    /// <summary>
    /// Collapses the device bar; lastDevice is kept.
    /// </summary>
    public void HideDeviceBar() => SubBar.Visibility = Visibility.Collapsed;
}
