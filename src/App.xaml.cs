/*
 * The program's start. Loads the settings (which also apply --demo), runs the self-check and
 * exits for --selftest, then creates the shared DataHub and the splash window. The splash
 * initialises the hub itself; when it is done the main window opens and only then is the splash
 * closed, since closing the only window would end the program.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Obdavel.Scada.Core;
using Obdavel.Scada.Views;

namespace Obdavel.Scada;

public partial class App : Application
{
    /// <summary>Tüm sayfaların paylaştığı veri merkezi.</summary>
    public static DataHub Hub { get; private set; } = null!;
    public static MainWindow? MainWin { get; private set; }

    private SplashWindow? splash;

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppSettings.Load();
        if (Environment.GetCommandLineArgs().Contains("--selftest"))
        {
            Environment.Exit(SelfTest.Run());
        }
        Hub = new DataHub(DispatcherQueue.GetForCurrentThread());
        splash = new SplashWindow();
        splash.Activate();
        await splash.RunAsync(() =>
        {
            MainWin = new MainWindow();
            MainWin.Activate();
            splash.Close();
        });
    }
}
