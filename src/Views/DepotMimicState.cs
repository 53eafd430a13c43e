// DepotMimicState.cs
//
// Tam Mimik ekranı için adapter snapshot tipi.

namespace Obdavel.Scada.Views;

/// <summary>
/// Immutable positional record holding one tank snapshot; nullable fields can carry an absent
/// reading, and callers may omit OutFlowM3h and OutTotalM3, which then default to null.
/// </summary>
public sealed record DepotMimicState(
    bool Online,
    double? LevelPct,
    double InflowM3h,
    string InflowFrom,
    bool? VanaOpen,
    double? OutPeriodL,
    double? OutTotalL,
    bool? KlorBitti,
    bool DozajRunning,
    bool? KapiAcik,
    bool TasmaAlarm,
    double? OutFlowM3h = null,
    double? OutTotalM3 = null);
