/*
 * Builds the label/value rows printed on repair documents: the deposit slip handed to the
 * customer, the short label attached to the device, and the final statement of parts, labor,
 * payments and balance. Each method reads one Repair and returns rows in print order.
 */
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>Champs libres des documents de réparation.</summary>
public static class RepairDocuments
{
    /// <summary>
    /// Optional fields fall back to "—", and accessories to "Aucun", so every row prints. The price
    /// row is fixed text. The last row has an empty label and carries only the reminder to keep the
    /// slip.
    /// </summary>
    public static List<(string Label, string Value)> Deposit(Repair r) =>
    [
        ("N° DE SUIVI", r.Number), ("Déposé le", r.ReceivedAt.ToString("dd/MM/yyyy HH:mm")),
        ("Client", r.CustomerName), ("Téléphone", r.CustomerPhone),
        ("Appareil", $"{r.Brand} {r.Model}"), ("IMEI", r.Imei ?? "—"),
        ("N° de série", r.SerialNumber ?? "—"), ("Panne", r.Issue),
        ("État à la réception", r.PhysicalState ?? "—"),
        ("Accessoires déposés", r.DepositedAccessories ?? "Aucun"),
        ("Prix", "Communiqué après diagnostic"),
        ("", "Conservez ce bon : il est demandé au retrait.")
    ];

    /// <summary>
    /// Compact variant: customer name and phone share one row.
    /// </summary>
    public static List<(string Label, string Value)> DeviceLabel(Repair r) =>
    [
        ("N°", r.Number), ("Client", $"{r.CustomerName} · {r.CustomerPhone}"),
        ("Appareil", $"{r.Brand} {r.Model}"), ("Panne", r.Issue)
    ];

    public static List<(string Label, string Value)> Final(Repair r)
    {
        var lines = new List<(string, string)>
        {
            ("N° DE SUIVI", r.Number), ("Client", r.CustomerName),
            ("Appareil", $"{r.Brand} {r.Model}"), ("Panne", r.Issue),
        };
        // One row per part, with the quantity shown to at most three decimals, for example "Écran
        // ×1".
        lines.AddRange(r.Parts.Select(p => ($"{p.ProductName} ×{p.Quantity:0.###}", Money.Format(p.LineTotal, "DA"))));
        lines.Add(("Main-d'œuvre", Money.Format(r.LaborCost, "DA")));
        lines.Add(("TOTAL", Money.Format(r.Total, "DA")));
        // One row per payment, showing the day, the month and the payment method name. The name is
        // blank when no method is loaded.
        lines.AddRange(r.Payments.Select(p => ($"Payé {p.CreatedAt:dd/MM} ({p.PaymentMethod?.Name})", Money.Format(p.Amount, "DA"))));
        lines.Add(("Reste à payer", Money.Format(r.Balance, "DA")));
        // The delivery row is added only once DeliveredAt has a value.
        if (r.DeliveredAt is { } d) lines.Add(("Livré le", d.ToString("dd/MM/yyyy HH:mm")));
        return lines;
    }
}
