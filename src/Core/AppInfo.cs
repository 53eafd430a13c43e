/*
 * Holds application-wide constants: name strings, a version taken from the executing assembly, the
 * assets path, and the per-user local data folder that the settings, session, event and log files
 * all use.
 */
namespace Obdavel.Scada.Core;

public static class AppInfo
{
    public const string Product = "Rennevo SCADA";
    public const string Company = "OBDAVEL ELEKTRONİK";
    public static string Version { get; } = Get();

    /// <summary>Ayarlar, oturum ve günlük dosyaları (Windows'ta %LOCALAPPDATA%\OBDAVEL\CyroviaSCADA).</summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OBDAVEL", "CyroviaSCADA");

    public static string AssetPath(string file) => Path.Combine(AppContext.BaseDirectory, "Assets", file);

    private static string Get()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "2.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
