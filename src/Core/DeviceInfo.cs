/*
 * Models the device header of canli.php, the permission flags of canli.php and scada.php, the
 * signed-in user, and the reference that names one well slot or the depot of a device.
 */
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

public sealed class DeviceInfo
{
    public int Id;
    public string Name = "", Code = "", Location = "";
    public bool HasWell, HasDepot;

    public static DeviceInfo Parse(JsonNode? n) => new()
    {
        Id = J.Int(n, "id") ?? 0,
        Name = J.Str(n, "name"),
        Code = J.Str(n, "code"),
        Location = J.Str(n, "location"),
        HasWell = J.Bool(n, "hasWell"),
        HasDepot = J.Bool(n, "hasDepot"),
    };
}

/// <summary>Yetkiler; eksik bayrak = yetki yok. Demo modunda hepsi açık (All).</summary>
public sealed class Perms
{
    public bool Edit, Pump, ManageUsers, ManageDevices;

    public static Perms All { get; } = new() { Edit = true, Pump = true, ManageUsers = true, ManageDevices = true };

    public static Perms Parse(JsonNode? n) => new()
    {
        Edit = J.Bool(n, "edit"),
        Pump = J.Bool(n, "pump"),
        ManageUsers = J.Bool(n, "manageUsers"),
        ManageDevices = J.Bool(n, "manageDevices"),
    };
}

public sealed class UserInfo
{
    public int Id;
    public string Display = "", Role = "";
    public int Avatar;

    public static UserInfo Parse(JsonNode? n) => new()
    {
        Id = J.Int(n, "id") ?? 0,
        Display = J.Str(n, "display"),
        Avatar = J.Int(n, "avatar") ?? 0,
        Role = J.Str(n, "role"),
    };
}

/// <summary>Bir cihazın kuyu yuvası ya da deposu; negatif yuva depoyu gösterir.</summary>
public sealed record DeviceRef(int? DeviceId, int Slot, string Bolum, bool DemoSlot = false)
{
    public bool IsDepot => Slot < 0;
}
