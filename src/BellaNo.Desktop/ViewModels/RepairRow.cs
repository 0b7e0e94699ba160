/*
 * Wraps a Repair for display with a status label and flags; IsWorking holds only when the repair
 * is neither Ready nor closed.
 */
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed record RepairRow(Repair Repair)
{
    public string StatusLabel => RepairLabels.Status(Repair.Status);
    public bool IsDone => Repair.Status == RepairStatus.Ready;
    public bool IsClosed => Repair.IsClosed;
    public bool IsWorking => !IsDone && !IsClosed;
}
