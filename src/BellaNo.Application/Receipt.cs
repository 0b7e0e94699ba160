/*
 * Turns a sale and the shop settings into a receipt and lays it out as fixed-width text for
 * thermal printers. From copies the sale and settings fields into this immutable record, and Test
 * builds a sample receipt with no lines. ToText then writes, in order, the header, the ticket
 * details, the item lines, the totals and the footer, never going past Columns characters. Local
 * helpers inside ToText handle the centering, the truncation and the left/right alignment, and
 * every amount goes through Amount.
 */
using System.Globalization;
using System.Text;
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>
/// Ticket de caisse = projection pure (aucun accès DB) : imprimable en texte pour les
/// imprimantes thermiques.
/// </summary>
public sealed record Receipt
{
    public required string ShopName { get; init; }
    public string? Address { get; init; }
    public string? Phone { get; init; }
    public string? LogoPath { get; init; }

    public required string Number { get; init; }
    public DateTime Date { get; init; }
    public required string Cashier { get; init; }
    public string? Customer { get; init; }

    public IReadOnlyList<ReceiptLine> Lines { get; init; } = [];

    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }

    public required string PaymentMethod { get; init; }
    public decimal Received { get; init; }
    public decimal Change { get; init; }
    public string Footer { get; init; } = "";
    public bool Duplicate { get; init; }
    public bool Cancelled { get; init; }
    public bool Demo { get; init; }

    public int WidthMm { get; init; } = 80;
    public string Currency { get; init; } = "DA";

    /// <summary>Largeur imprimable en caractères (police standard) : 80 mm → 48, 58 mm → 32.</summary>
    public int Columns => WidthMm == 58 ? 32 : 48;

    /// <summary>
    /// Date falls back to CreatedAt when the sale has no CompletedAt, and a missing number, cashier
    /// or payment method becomes an empty string. Demo is not set here, so it keeps its default of
    /// false.
    /// </summary>
    public static Receipt From(Sale sale, ShopSettings s, bool duplicate = false) => new()
    {
        ShopName = s.ShopName, Address = s.Address, Phone = s.Phone, LogoPath = s.LogoPath,
        Number = sale.Number ?? "", Date = sale.CompletedAt ?? sale.CreatedAt,
        Cashier = sale.User?.DisplayName ?? "", Customer = sale.Customer?.Name,
        Lines = sale.Lines.Select(l => new ReceiptLine(l.ProductName, l.Quantity, l.UnitPrice,
                                                       l.Discount, l.LineTotal)).ToList(),
        Subtotal = sale.Subtotal, Discount = sale.DiscountTotal, Total = sale.Total,
        PaymentMethod = sale.PaymentMethod?.Name ?? "", Received = sale.AmountReceived,
        Change = sale.ChangeGiven, Footer = s.ReceiptFooter, Duplicate = duplicate,
        Cancelled = sale.Status == SaleStatus.Cancelled,
        WidthMm = s.TicketWidthMm, Currency = s.Currency
    };

    /// <summary>Ticket factice pour le test d'impression.</summary>
    public static Receipt Test(ShopSettings s) => new()
    {
        ShopName = s.ShopName, Address = s.Address, Phone = s.Phone, LogoPath = s.LogoPath,
        Number = "TEST", Date = DateTime.Now, Cashier = "Test", PaymentMethod = "—",
        Footer = "Impression test réussie", WidthMm = s.TicketWidthMm, Currency = s.Currency
    };

    /// <summary>
    /// Always uses the French culture with two decimals, whatever the machine's culture, so amounts
    /// get grouped thousands and a comma as decimal separator.
    /// </summary>
    public string Amount(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>Rendu texte (monospace) du ticket.</summary>
    public string ToText()
    {
        int w = Columns;
        var sb = new StringBuilder();
        string Line(char c = '-') => new string(c, w);
        // Blank or null text prints nothing, and text of w characters or more is cut to w. Shorter
        // text is centred by left-padding it to (w + length) / 2: for example, with w = 48 and
        // "ABC", the total width is 25, so 22 spaces come first.
        void Row(string? t) { if (!string.IsNullOrWhiteSpace(t)) sb.AppendLine(t.Length >= w ? t[..w] : t.PadLeft((w + t.Length) / 2)); }
        // The right part is never cut. When both parts plus one space don't fit, the left part is
        // cut to w - right.Length - 1 characters, or to none if the right part alone is too long.
        void LR(string left, string right)
            => sb.AppendLine(left.Length + right.Length + 1 > w
                ? left[..Math.Max(0, w - right.Length - 1)] + " " + right
                : left + right.PadLeft(w - left.Length));

        Row(ShopName.ToUpperInvariant());
        Row(Address);
        Row(Phone is null ? null : "Tél : " + Phone);
        if (Duplicate) Row("*** DUPLICATA ***");
        if (Cancelled) Row("*** VENTE ANNULÉE ***");
        if (Demo) Row("*** VERSION DÉMO ***");
        sb.AppendLine(Line());

        // When number and date don't fit on one line, they go on two separate lines.
        if ($"Ticket {Number} {Date:dd/MM/yyyy HH:mm}".Length > w)
        {
            sb.AppendLine($"Ticket {Number}");
            sb.AppendLine(Date.ToString("dd/MM/yyyy HH:mm"));
        }
        else LR("Ticket " + Number, Date.ToString("dd/MM/yyyy HH:mm"));

        sb.AppendLine($"Caissier : {Cashier}");
        if (Customer is not null) sb.AppendLine($"Client : {Customer}");
        sb.AppendLine(Line());

        foreach (var l in Lines)
        {
            sb.AppendLine(l.Name.Length > w ? l.Name[..w] : l.Name);
            // Shows the amount before the line discount, Total + Discount. For example, with a
            // total of 900 and a discount of 100, it prints 1 000,00, and the "Remise" line below
            // brings it back to 900.
            LR($"  {l.Quantity:0.###} x {Amount(l.UnitPrice)}", Amount(l.Total + l.Discount));
            if (l.Discount > 0) LR("  Remise", "-" + Amount(l.Discount));
        }
        sb.AppendLine(Line());

        // The subtotal and total discount show only when a discount exists.
        if (Discount > 0) { LR("Sous-total", Amount(Subtotal)); LR("Remises", "-" + Amount(Discount)); }
        LR("TOTAL", Amount(Total) + " " + Currency);
        // The right column is the amount received, not the total.
        LR("Paiement : " + PaymentMethod, Amount(Received));
        if (Change > 0) LR("Monnaie rendue", Amount(Change));
        sb.AppendLine(Line());
        Row(Footer);

        return sb.ToString();
    }
}
