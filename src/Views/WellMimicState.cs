namespace Obdavel.Scada.Views;

// State snapshot driving the well mimic.
public sealed record WellMimicState(
    bool Online,
    bool Running,
    bool Fault,
    double? WellPct,
    double? Hz,
    double? Debi,
    double? TotalL,     // L total volume
    double? DestPct,
    bool DestHasDevice);
