/*
 * Builds the whole sign-in screen in code on top of the named containers from the markup: a
 * layered dark background with endlessly scrolling waves, a branding and feature panel, and the
 * credential card. Window width drives both the two-column or single-column layout and the wave
 * animation, which is rebuilt only when the width really changes. The username and password boxes,
 * the button and the Enter keys all lead into one login routine that a busy flag keeps from
 * running twice, and that routine switches the card between its normal, busy and error states. On
 * success, and from the demo link, it hands off to the main window's navigation.
 */
using Obdavel.Scada.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Obdavel.Scada.Views;

/// <summary>
/// Giriş ekranı — OBDAVEL marka dili.
///
/// Sol taraf (geniş ekran): marka kimliği ve koyu zemin üzerinde kayan dalgalar.
/// Sağ taraf: giriş kartı — ikonlu alanlar, beyaz kart üstünde gölge.
/// </summary>
public sealed partial class LoginPage : Page
{
    /// <summary>
    /// The left padding of 46 leaves room for the icon that WithIcon lays over the box at a left
    /// margin of 17, so typed text starts to the right of the icon.
    /// </summary>
    readonly TextBox user = new() { Height = 50, CornerRadius = new(13), Padding = new(46, 13, 12, 0), FontSize = 15, PlaceholderText = "Kullanıcı adınız" };
    /// <summary>
    /// Uses the same size and padding as the username box so the two fields and their overlaid
    /// icons line up.
    /// </summary>
    readonly PasswordBox pass = new() { Height = 50, CornerRadius = new(13), Padding = new(46, 13, 12, 0), FontSize = 15, PlaceholderText = "Şifreniz", PasswordRevealMode = PasswordRevealMode.Peek };
    readonly CheckBox remember = new() { Content = "Oturumum açık kalsın", FontSize = 13.5 };
    /// <summary>
    /// Stays closed until ShowError fills in its title and message and opens it.
    /// </summary>
    readonly InfoBar error = new() { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Error };
    readonly Button login = new() { Height = 54, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, CornerRadius = new(14), BorderThickness = new(0) };
    /// <summary>
    /// Hidden and inactive while idle; DoLogin shows it next to the button text only while a
    /// sign-in request is in flight.
    /// </summary>
    readonly ProgressRing ring = new() { Width = 22, Height = 22, IsActive = false, Foreground = Ui.B("#FFFFFF"), Visibility = Visibility.Collapsed };
    readonly TextBlock loginText = new() { Text = "Giriş yap", FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Ui.B("#FFFFFF"), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// One entry per wave layer: the shape, the transform whose X is animated, and the loop length
    /// in seconds.
    /// </summary>
    readonly List<(Microsoft.UI.Xaml.Shapes.Path Path, TranslateTransform T, double Period)> waves = new();
    /// <summary>
    /// Replaced with a new storyboard each time StartWaves rebuilds the animation, and stopped when
    /// the page unloads.
    /// </summary>
    Microsoft.UI.Xaml.Media.Animation.Storyboard? waveSb;
    /// <summary>
    /// True from the moment DoLogin passes validation until its finally block runs, so a second
    /// Enter or click in between does nothing.
    /// </summary>
    bool busy;
    /// <summary>
    /// The width the current animation was built for; zero until the first real size arrives, so
    /// the first resize always starts the waves.
    /// </summary>
    double waveWidth;

    public LoginPage()
    {
        // The Build methods fill the named containers Backdrop, Info and CardHost, so they can
        // only run after the markup has been loaded.
        InitializeComponent();
        BuildBackdrop();
        BuildInfo();
        BuildCard();
        Footer.Text = $"© OBDAVEL Elektronik  ·  Rennevo SCADA {AppInfo.Version}";

        // Kanat yerleşimi ve dalga genişliği yalnızca boyut değişince yenilenir.
        SizeChanged += (_, e) =>
        {
            // Waves are drawn twice the page width and slide left, so the backdrop is clipped to
            // the page size to keep them from drawing past its edges.
            Backdrop.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
            Layout(e.NewSize.Width);
        };
        // Stops the wave loop so the storyboard does not keep running after the page has left the
        // screen.
        Unloaded += (_, _) => waveSb?.Stop();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Fills the form again from the saved settings each time the page is shown.
        user.Text = AppSettings.Username;
        remember.IsChecked = AppSettings.Remember;

        // Shows the session-expired notice only when the hub is logged out and its last error text
        // contains "Oturum", compared without regard to case; any other stored error is not shown
        // here.
        if (App.Hub.State == HubState.LoggedOut && !string.IsNullOrEmpty(App.Hub.LastError)
            && App.Hub.LastError!.Contains("Oturum", StringComparison.OrdinalIgnoreCase))
            ShowError("Oturum sona erdi", "Lütfen tekrar giriş yapın.");

        // Sayfa yüklenince ilk boş alana odaklan
        Loaded += FocusFirst;
    }

    /// <summary>
    /// Runs on Loaded and removes its own handler first, so each subscription made in OnNavigatedTo
    /// gives focus once. A remembered username moves the cursor straight to the password box.
    /// </summary>
    void FocusFirst(object sender, RoutedEventArgs e)
    {
        Loaded -= FocusFirst;
        (string.IsNullOrEmpty(user.Text) ? (Microsoft.UI.Xaml.UIElement)user : pass).Focus(FocusState.Programmatic);
    }

    // ---- YERLEŞİM ------------------------------------------------------

    void Layout(double width)
    {
        // The threshold is 1150 pixels. At a width of 1000 the feature panel is collapsed, its
        // column shrinks to zero with no spacing, and the card is centred; at 1300 the panel takes
        // the star column and the card moves to the right.
        var wide = width >= 1150;
        Info.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        InfoCol.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Content.ColumnSpacing = wide ? 56 : 0;
        CardHost.HorizontalAlignment = wide ? HorizontalAlignment.Right : HorizontalAlignment.Center;
        // Called on every resize, but StartWaves itself skips the rebuild when the width has not
        // really changed.
        StartWaves(width);
    }

    // ---- ARKA PLAN: derinlik katmanları + dalgalar ---------------------

    void BuildBackdrop()
    {
        // The first child is the base gradient, so the glows and waves added after it are drawn on
        // top.
        Backdrop.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = Ui.Gradient(0, 0, 1, 1, (0, "#081634"), (0.45, "#0B2D5C"), (1, "#0A5C7D")),
        });

        // derinliği veren üç yumuşak ışık
        foreach (var (cx, cy, r, col) in new[]
        {
            (0.85, 0.12, 0.55, "#4022D3EE"),
            (0.08, 0.95, 0.60, "#332563EB"),
            (0.45, 0.50, 0.50, "#140EA5E9"),
        })
        {
            // The centre and radius are relative to the rectangle's bounds, so each glow keeps its
            // position and size as the window is resized.
            var glow = new RadialGradientBrush { Center = new(cx, cy), GradientOrigin = new(cx, cy), RadiusX = r, RadiusY = r };
            glow.GradientStops.Add(new GradientStop { Offset = 0, Color = Ui.C(col) });
            // Each glow fades to fully transparent at its edge, so the layers blend into the
            // gradient below without a hard border.
            glow.GradientStops.Add(new GradientStop { Offset = 1, Color = Ui.C("#00000000") });
            Backdrop.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = glow, IsHitTestVisible = false });
        }

        // Alt kenarda farklı saydamlık, yükseklik ve hızda üç dalga katmanı
        foreach (var (op, h, period) in new[]
        {
            (0.05, 230.0, 26.0),
            (0.07, 170.0, 19.0),
            (0.10, 110.0, 14.0),
        })
        {
            // Each layer gets its own transform so that StartWaves can slide the layers at
            // different speeds.
            var t = new TranslateTransform();
            // Stretch Fill scales the 1200 by 100 unit geometry into whatever Width StartWaves
            // sets and the fixed Height of the layer, anchored to the bottom-left corner.
            var path = new Microsoft.UI.Xaml.Shapes.Path
            {
                Fill = Ui.B("#FFFFFF", op),
                Height = h,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                RenderTransform = t,
                IsHitTestVisible = false,
            };
            // Layers are added in the order listed, so the shortest and least transparent wave
            // ends up in front.
            waves.Add((path, t, period));
            Backdrop.Children.Add(path);
        }
    }

    /// <summary>
    /// Each of the four cubic curves starts and ends at height 30, and leaves its start and enters
    /// its end along the same slope, from (x, 30) towards (x+75, 0) and from (x+225, 60) to (x+300,
    /// 30). The 300-unit pieces therefore join smoothly and repeat exactly.
    /// </summary>
    static Microsoft.UI.Xaml.Media.PathGeometry WaveGeo()
    {
        // 1200 birim genişlikte, 300'er birimlik 4 dalga; alt kenarı kapalı şekil
        var segs = new Microsoft.UI.Xaml.Media.PathSegmentCollection();
        for (int i = 0; i < 4; i++)
        {
            var x = i * 300.0;
            segs.Add(new Microsoft.UI.Xaml.Media.BezierSegment { Point1 = new(x + 75, 0), Point2 = new(x + 225, 60), Point3 = new(x + 300, 30) });
        }
        // Goes down the right side to the bottom and back along the bottom edge, and IsClosed
        // joins the figure to (0, 30), so the area under the crest is filled.
        segs.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new(1200, 100) });
        segs.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new(0, 100) });
        return new Microsoft.UI.Xaml.Media.PathGeometry
        {
            Figures = new()
            {
                new Microsoft.UI.Xaml.Media.PathFigure
                {
                    StartPoint = new(0, 30), IsClosed = true, IsFilled = true,
                    Segments = segs,
                },
            },
        };
    }

    void StartWaves(double width)
    {
        // Skips widths under 10 and changes of less than 1 pixel. Resizes within the same pixel
        // width therefore do not restart the waves and make them jump back.
        if (width < 10 || Math.Abs(width - waveWidth) < 1) return;
        waveWidth = width;
        // The old storyboard is stopped before its replacement is built, so that only one set of
        // animations drives the shared transforms.
        waveSb?.Stop();
        waveSb = new();
        foreach (var (path, t, period) in waves)
        {
            // At a width of 1000 the path is 2000 pixels wide, so 1200 units map to 2000 pixels.
            // Sliding by -1000 pixels moves it exactly 600 units, which is two full wave periods.
            // The end frame then looks the same as the start, and the Forever loop shows no seam.
            path.Width = width * 2;
            // A new geometry is created for every layer on every rebuild, not one shared instance.
            path.Data = WaveGeo();
            var a = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 0, To = -width, Duration = new(TimeSpan.FromSeconds(period)),
                RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
                EnableDependentAnimation = true,
            };
            // The animation targets the layer's TranslateTransform, not the shape, so only the X
            // offset changes and the layout is untouched.
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(a, t);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(a, "X");
            waveSb.Children.Add(a);
        }
        // The three layers loop over 26, 19 and 14 seconds, so they drift against one another and
        // do not move in step.
        waveSb.Begin();
    }

    // ---- BİLGİ PANELİ (sol) -------------------------------------------

    void BuildInfo()
    {
        // Logo tile and the two-line brand name side by side.
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        brand.Children.Add(new Border
        {
            Width = 58, Height = 58, CornerRadius = new(16), Background = Ui.B("#FFFFFF"), Padding = new(7),
            Child = new Microsoft.UI.Xaml.Controls.Image { Source = Ui.Img("logo-sembol.png"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
        });
        var bname = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        bname.Children.Add(Ui.Text("OBDAVEL ELEKTRONİK", 14, FontWeights.Bold, "#FFFFFF", 140));
        bname.Children.Add(Ui.Text("Endüstriyel otomasyon · SCADA", 13, FontWeights.SemiBold, "#A6D8EEFF"));
        brand.Children.Add(bname);
        Info.Children.Add(brand);

        var pill = new Border
        {
            CornerRadius = new(999),
            Padding = new(14, 6, 16, 7),
            Background = Ui.B("#1F22D3EE"),
            BorderBrush = Ui.B("#4D22D3EE"), BorderThickness = new(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 26, 0, 0),
            Child = Ui.Text("CYROVIA SU OTOMASYONU", 12, FontWeights.Bold, "#67E8F9", 120),
        };
        Info.Children.Add(pill);

        Info.Children.Add(new TextBlock
        {
            Text = "Suyunuz her an\ngözünüzün önünde.",
            FontSize = 46, FontWeight = FontWeights.Bold, LineHeight = 54,
            Foreground = Ui.B("#FFFFFF"), TextWrapping = TextWrapping.Wrap,
        });
        // Geniş pencerede satır çok uzamasın diye sınır.
        var lead = Ui.Text("Kuyular, depolar ve klor dozajı tek merkezden; arızalar anında, kararlar yerinde.",
            17, null, "#C8E1EEFF");
        // Wrapping with no trimming and a width limit of 560 lets the lead sentence break over
        // several lines and not be cut off with an ellipsis.
        lead.TextWrapping = TextWrapping.Wrap;
        lead.TextTrimming = TextTrimming.None;
        lead.MaxWidth = 560;
        lead.HorizontalAlignment = HorizontalAlignment.Left;
        Info.Children.Add(lead);

        var features = new StackPanel { Spacing = 14, Margin = new(0, 12, 0, 0) };
        // Each entry is an icon glyph, a title and a description, and each one becomes one row of
        // the panel.
        foreach (var (g, t, d) in new[]
        {
            ("\uE80F", "Canlı izleme", "Seviye, debi, frekans ve enerji değerleri saniyeler içinde."),
            ("\uE7E8", "Uzaktan kontrol", "Pompa, vana ve klor dozajı yetkiye göre, onaylı komutlarla."),
            ("\uEA8F", "Anında bildirim", "Arıza, elektrik kesintisi ve kapı olayları zaman çizelgesinde."),
        })
        {
            var icon = new Border
            {
                Width = 42, Height = 42, CornerRadius = new(12),
                Background = Ui.B("#1AFFFFFF"),
                BorderBrush = Ui.B("#26FFFFFF"), BorderThickness = new(1),
                Child = Ui.Icon(g, 17, "#67E8F9"),
            };
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(Ui.Text(t, 15, FontWeights.Bold, "#FFFFFF"));
            var desc = Ui.Text(d, 13, null, "#B3D5E6FF");
            desc.TextWrapping = TextWrapping.Wrap;
            desc.TextTrimming = TextTrimming.None;
            inner.Children.Add(desc);

            // Satır genişliği sınırlı; açıklama sütunu kalan alanı kaplar.
            var row = new Grid { ColumnSpacing = 14, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            // The icon column takes only the icon's width and the star column gives the text the
            // rest of the 560-pixel limit, so the descriptions wrap beside the icon.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(icon);
            Grid.SetColumn(inner, 1);
            row.Children.Add(inner);
            features.Children.Add(row);
        }
        Info.Children.Add(features);
    }

    // ---- GİRİŞ KARTI (sağ) --------------------------------------------

    /// Giriş alanının soluna, alanın üstüne bir ikon yerleştirir.
    static Grid WithIcon(Microsoft.UI.Xaml.Controls.Control input, string glyph)
    {
        // The icon is added after the input, so within the same cell it is drawn on top of the
        // box.
        var host = new Grid();
        host.Children.Add(input);
        var icon = Ui.Icon(glyph, 16, "#64748B");
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // Alanın sol iç boşluğu ikona yer bırakır.
        icon.Margin = new(17, 0, 0, 0);
        icon.IsHitTestVisible = false; // tıklanınca odaklanmayı bozmasın
        host.Children.Add(icon);
        return host;
    }

    /// <summary>
    /// Puts the card together from top to bottom: header, labelled username and password fields,
    /// remember option, error bar, the sign-in button, a note, and the demo link. Then it wraps the
    /// card in a translucent outer frame.
    /// </summary>
    void BuildCard()
    {
        var stack = new StackPanel { Spacing = 12 };

        // başlık: uygulama logosu ve adı
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new(0, 0, 0, 10) };
        head.Children.Add(new Border
        {
            Width = 54, Height = 54, CornerRadius = new(15), Padding = new(7),
            Background = Ui.Gradient(0, 0, 1, 1, (0, "#ECFEFF"), (1, "#DBEAFE")),
            BorderBrush = Ui.B("#BAE6FD"), BorderThickness = new(1),
            Child = new Microsoft.UI.Xaml.Controls.Image { Source = Ui.Img("logo-sembol.png"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
        });
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(Ui.Text("Rennevo SCADA", 23, FontWeights.Bold, "#0C1929"));
        copy.Children.Add(Ui.Text("Hesabınızla giriş yapın", 14, null, "#5A6B7D"));
        head.Children.Add(copy);
        stack.Children.Add(head);

        stack.Children.Add(Ui.Text("KULLANICI ADI", 11.5, FontWeights.Bold, "#5A6B7D", 60));
        // Enter in the username box only moves focus to the password box, and Handled stops the
        // key from reaching anything else.
        user.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { pass.Focus(FocusState.Programmatic); e.Handled = true; } };
        stack.Children.Add(WithIcon(user, "\uE77B"));

        var pLbl = Ui.Text("ŞİFRE", 11.5, FontWeights.Bold, "#5A6B7D", 60);
        pLbl.Margin = new(0, 4, 0, 0);
        stack.Children.Add(pLbl);
        // Enter in the password box starts the same DoLogin as the button, so the busy flag guards
        // both paths.
        pass.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await DoLogin(); } };
        stack.Children.Add(WithIcon(pass, "\uE72E"));

        stack.Children.Add(remember);
        stack.Children.Add(error);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Children.Add(ring);
        content.Children.Add(loginText);
        // The ring and the text share the button's content, so DoLogin can switch between the idle
        // and busy look without replacing the content.
        login.Content = content;
        Ui.Paint(login, "#0891B2", "#FFFFFF", "#0891B2", "#0E7490", "#FFFFFF");
        // Background is set after Ui.Paint, so this gradient is the value the property keeps.
        login.Background = Ui.Gradient(0, 0, 1, 0, (0, "#0891B2"), (1, "#2563EB"));
        login.Margin = new(0, 6, 0, 0);
        login.Click += async (_, _) => await DoLogin();
        stack.Children.Add(login);

        var foot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 6, 0, 0) };
        foot.Children.Add(Ui.Icon("\uE72E", 12, "#94A3B8"));
        foot.Children.Add(Ui.Text("Şifreniz bu bilgisayara kaydedilmez.", 12.5, null, "#94A3B8"));
        stack.Children.Add(foot);

        // Hesabı olmayanlar uygulamayı örnek verilerle inceleyebilir.
        var demo = new HyperlinkButton
        {
            Content = "Hesabınız yok mu? Örnek verilerle inceleyin",
            FontSize = 13, Padding = new(0), Foreground = Ui.B("#0E7490"),
        };
        // Switches the hub to demo data and opens the main view with no credential check, and
        // without changing the busy state or the form.
        demo.Click += (_, _) =>
        {
            App.Hub.UseDemo();
            App.MainWin?.Go("basit", null);
        };
        stack.Children.Add(demo);

        // Beyaz kart ve onu çevreleyen yarı saydam ince çerçeve
        var card = new Border
        {
            Width = 440, Padding = new(38, 36, 38, 30), CornerRadius = new(26),
            Background = Ui.B("#FFFFFF"),
            BorderBrush = Ui.B("#40FFFFFF"), BorderThickness = new(1),
            Child = stack,
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new(0, 0, 40),
        };
        var pad = new Border
        {
            CornerRadius = new(30), Padding = new(6),
            Background = Ui.B("#14FFFFFF"),
            BorderBrush = Ui.B("#1FFFFFFF"), BorderThickness = new(1),
            Child = card,
        };
        CardHost.Children.Add(pad);
    }

    /// <summary>
    /// Any earlier title and message are overwritten, so only the latest error is shown.
    /// </summary>
    void ShowError(string title, string msg)
    {
        error.Title = title;
        error.Message = msg;
        error.IsOpen = true;
    }

    async Task DoLogin()
    {
        // Returns at once while a request is running; the button is also disabled, but the Enter
        // key in the password box still reaches here.
        if (busy) return;
        // Clears the previous error before validation, so a stale message does not stay next to a
        // new result.
        error.IsOpen = false;
        // A username made only of spaces counts as empty, but the password is checked as typed, so
        // a password of spaces passes on to the request.
        if (user.Text.Trim() == "" || pass.Password == "")
        {
            ShowError("Eksik bilgi", "Kullanıcı adı ve şifrenizi yazın.");
            (string.IsNullOrEmpty(user.Text.Trim()) ? (Microsoft.UI.Xaml.UIElement)user : pass).Focus(FocusState.Programmatic);
            // Returns before the busy state is set, so nothing needs to be undone for empty input.
            return;
        }
        busy = true;
        login.IsEnabled = false;
        ring.IsActive = true; ring.Visibility = Visibility.Visible;
        loginText.Text = "Giriş yapılıyor…";
        try
        {
            // Sends the trimmed username, the password as typed and the remember choice, and gets
            // back a success flag and a message to show on failure.
            var (ok, msg) = await App.Hub.LoginAsync(AppSettings.ServerUrl, user.Text.Trim(), pass.Password, remember.IsChecked == true);
            if (ok)
            {
                // The password box is cleared before leaving the page, so the typed password does
                // not stay in the control.
                pass.Password = ""; // parolayı bellekte tutma
                App.MainWin?.Go("basit", null);
            }
            else
            {
                ShowError("Giriş yapılamadı", msg);
                // Selecting the rejected password means the user's next keystrokes replace it.
                pass.SelectAll();
                pass.Focus(FocusState.Programmatic);
            }
        }
        finally
        {
            // Runs on success, on failure and when LoginAsync throws, so the button and the ring
            // always return to their idle state. An exception still goes on up to the event
            // handler that awaited this call.
            busy = false;
            login.IsEnabled = true;
            ring.IsActive = false; ring.Visibility = Visibility.Collapsed;
            loginText.Text = "Giriş yap";
        }
    }
}
