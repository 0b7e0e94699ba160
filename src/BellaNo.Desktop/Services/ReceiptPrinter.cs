using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BellaNo.Application;

namespace BellaNo.Desktop.Services;

/// <summary>
/// Impression native des tickets (sans logiciel externe). Supporte les imprimantes
/// thermiques de 80 mm (72 mm utiles) et 58 mm (48 mm utiles). La conception est exposée
/// sous forme d'élément visuel afin d'être réutilisée pour l'aperçu écran si besoin.
/// </summary>
public sealed class ReceiptPrinter
{
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly Toasts _toasts;
    private readonly ILogger<ReceiptPrinter> _log;

    public ReceiptPrinter(SettingsService settings, LicenseService license, Toasts toasts, ILogger<ReceiptPrinter> log)
    {
        _settings = settings; _license = license; _toasts = toasts; _log = log;
    }

    /// <summary>
    /// Noms des imprimantes installées (locales et connexions réseau), triés par nom.
    /// </summary>
    public static IReadOnlyList<string> AvailablePrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch (PrintSystemException)
        {
            // Spouleur d'impression (PrintSpooler) arrêté ou service d'impression indisponible.
            return Array.Empty<string>();
        }
    }

    /// <summary>Imprime un ticket sur la thermique configurée (ou l'imprimante par défaut).</summary>
    /// <param name="automatic">
    /// True quand l'impression est déclenchée automatiquement à la validation d'une vente
    /// (pas de boîte de dialogue). Dans ce cas on n'envoie jamais le ticket vers une
    /// «imprimante fichier» — typiquement Microsoft Print to PDF, qui est l'imprimante
    /// par défaut sur beaucoup de postes : le caissier verrait le ticket s'enregistrer
    /// en PDF au lieu de sortir du papier.
    /// </param>
    public async Task<bool> PrintReceiptAsync(Receipt receipt, bool automatic = false)
    {
        // Version démo : la mention est imposée par le logiciel (ajoutée à la volée,
        // sans jamais être enregistrée).
        if (_license.IsTrial) receipt = receipt with { Demo = true };
        var visual = BuildReceipt(receipt);
        var s = await _settings.GetAsync();
        return Print(visual, s.PrinterName, $"Ticket {receipt.Number}", automatic);
    }

    /// <summary>
    /// Vrai pour les imprimantes «fichier/fax/PDF» (PORTPROMPT:, FILE:, SHRFAX:...) et
    /// les pseudo-imprimantes dont le nom trahit une sortie non thermique.
    /// </summary>
    private static bool IsFilePrinter(PrintQueue queue)
    {
        string? port = null;
        try { port = queue.QueuePort?.Name; } catch (PrintSystemException) { }
        if (port is not null && (port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase)
                                 || port.StartsWith("FILE", StringComparison.OrdinalIgnoreCase)
                                 || port.StartsWith("SHRFAX", StringComparison.OrdinalIgnoreCase)))
            return true;
        var n = queue.FullName;
        return n.Contains("PDF", StringComparison.OrdinalIgnoreCase)
            || n.Contains("XPS", StringComparison.OrdinalIgnoreCase)
            || n.Contains("OneNote", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Fax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Imprime un récapitulatif (journée de caisse, rapport) : sur l'imprimante A4
    /// configurée si elle existe, sinon sur l'imprimante tickets. Si <c>preview</c> est
    /// demandé, un aperçu est affiché avant l'impression.
    /// </summary>
    public async Task<bool> PrintSummaryAsync(string title, IEnumerable<(string Label, string Value)> rows, bool preview = false)
    {
        var s = await _settings.GetAsync();
        var list = rows.ToList();
        var a4 = !string.IsNullOrWhiteSpace(s.A4PrinterName);

        // Local builder, so the preview and the print each get a new element; one element cannot
        // be shown in the preview window and then printed as well.
        FrameworkElement Build()
        {
            var panel = a4 ? NewA4Panel(out var font) : NewPanel(s.TicketWidthMm, out font);
            Add(panel, s.ShopName.ToUpperInvariant(), font + 2, FontWeights.Bold, TextAlignment.Center);
            if (a4 && !string.IsNullOrWhiteSpace(s.Address)) Add(panel, s.Address, font, FontWeights.Normal, TextAlignment.Center);
            if (a4 && !string.IsNullOrWhiteSpace(s.Phone)) Add(panel, $"Tél : {s.Phone}", font, FontWeights.Normal, TextAlignment.Center);
            Add(panel, title, font + 1, FontWeights.SemiBold, TextAlignment.Center);
            Add(panel, DateTime.Now.ToString("dd/MM/yyyy HH:mm"), font, FontWeights.Normal, TextAlignment.Center);
            Rule(panel);
            foreach (var (label, value) in list)
            {
                // A row with an empty label is a centred section heading. Rows whose label starts
                // with ÉCART, TOTAL or N° DE SUIVI are set in bold.
                if (label.Length == 0) Add(panel, value, font, FontWeights.SemiBold, TextAlignment.Center);
                else Pair(panel, label, value, font, label.StartsWith("ÉCART") || label.StartsWith("TOTAL") || label.StartsWith("N° DE SUIVI"));
            }
            Rule(panel);
            return panel;
        }

        // Build runs twice on purpose: the element shown in the preview is never the one sent to
        // the printer.
        if (preview && !ConfirmPreview(Build(), title)) return false;
        return Print(Build(), a4 ? s.A4PrinterName : s.PrinterName, title);
    }

    /// <summary>
    /// Confirmation avant l'impression d'un récapitulatif ou d'une étiquette, avec
    /// aperçu de l'élément à imprimer.
    /// </summary>
    private static bool ConfirmPreview(FrameworkElement visual, string title)
    {
        var dialogs = App.Services.GetRequiredService<DialogService>();
        return dialogs.Show(new ViewModels.PrintPreviewViewModel(visual, title)) == true;
    }

    /// <summary>
    /// Imprime l'étiquette d'un article (nom, prix, code-barres) sur l'imprimante
    /// d'étiquettes configurée, et affiche un aperçu avant impression.
    /// </summary>
    public async Task<bool> PrintLabelAsync(string title, IReadOnlyList<string> lines, string code, int copies = 1)
    {
        var s = await _settings.GetAsync();
        if (!ConfirmPreview(LabelVisual(s, lines, code), title)) return false;
        var ok = true;
        // A copies value of zero or less still prints one label. The loop stops at the first
        // failed copy, and the result reports that failure.
        for (int i = 0; i < Math.Max(1, copies) && ok; i++)
            ok = Print(LabelVisual(s, lines, code), s.LabelPrinterName ?? s.PrinterName, title);
        return ok;
    }

    private static FrameworkElement LabelVisual(ShopSettings s, IReadOnlyList<string> lines, string code)
    {
        // The usable width keeps 3 mm on each side, converted to 96 DIP per inch. For a 40 mm
        // label: 34 × 96 / 25.4 ≈ 128.5 DIP.
        var width = (s.LabelWidthMm - 6) * 96.0 / 25.4;
        var panel = new StackPanel { Width = width, Background = Brushes.White };
        var font = s.LabelWidthMm <= 40 ? 8.5 : 10.0;
        for (int i = 0; i < lines.Count; i++)
            Add(panel, lines[i], i == 0 ? font + 1 : font, i == 0 ? FontWeights.Bold : FontWeights.Normal, TextAlignment.Center);
        panel.Children.Add(BarcodeVisual(code, width, 38));
        Add(panel, code, font, FontWeights.SemiBold, TextAlignment.Center);
        return panel;
    }

    /// <summary>Code-barres Code 128 complet (caractères de début/contrôle/stop).</summary>
    private static FrameworkElement BarcodeVisual(string code, double width, double height)
    {
        var widths = Barcodes.Code128(code);
        const int quiet = 10;                       // zone calme en modules des deux côtés
        // The module width spreads the whole symbol plus a 10-module quiet zone on each side over
        // the label width. For example, 100 modules on 128.5 DIP gives 128.5 / 120 ≈ 1.07 DIP per
        // module.
        var module = width / (widths.Sum() + 2 * quiet);
        var canvas = new Canvas { Width = width, Height = height, Background = Brushes.White,
                                  Margin = new Thickness(0, 4, 0, 2), SnapsToDevicePixels = true };
        double x = quiet * module;

        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i] * module;
            // Widths alternate bar and space starting with a bar, so even indexes are bars. Spaces
            // only move x forward.
            if (i % 2 == 0) // barre noire (les motifs commencent et finissent par une barre)
            {
                var bar = new Rectangle { Width = w, Height = height, Fill = Brushes.Black };
                Canvas.SetLeft(bar, x);
                canvas.Children.Add(bar);
            }
            x += w;
        }
        return canvas;
    }

    private bool Print(FrameworkElement visual, string? printerName, string description, bool automatic = false)
    {
        try
        {
            var dialog = new PrintDialog();
            using var server = new LocalPrintServer();
            // A configured name must match a queue's FullName exactly. An unknown name fails with
            // a toast and never falls back to the default printer.
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                                  .FirstOrDefault(q => q.FullName == printerName);
                if (queue is null)
                {
                    _toasts.Error($"Imprimante « {printerName} » introuvable. Vérifiez les paramètres.");
                    return false;
                }
                dialog.PrintQueue = queue;
            }
            else dialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();

            // Impression automatique : on n'envoie jamais le ticket vers Microsoft Print
            // to PDF & co. Sans cette garde, un poste dont l'imprimante par défaut est une
            // pseudo-imprimante vidait en silence le ticket dans un PDF.
            if (automatic && IsFilePrinter(dialog.PrintQueue))
            {
                _toasts.Warning($"Ticket non imprimé : « {dialog.PrintQueue.FullName} » n'est pas une "
                                + "imprimante de tickets. Choisissez votre imprimante thermique dans "
                                + "Paramètres → Impression.");
                return false;
            }

            // Mesure/arrangement explicites avant l'envoi : une Visual non arrangée peut
            // produire des pages vides avec certains spouleurs.
            visual.Measure(new Size(visual.Width, double.PositiveInfinity));
            visual.Arrange(new Rect(new Point(0, 0), visual.DesiredSize));
            visual.UpdateLayout();

            // Une seule demande d'impression, quel que soit le pilote.
            dialog.PrintVisual(visual, description);
            return true;
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException or Win32Exception)
        {
            _log.LogError(ex, "Échec d'impression {Description}", description);
            _toasts.Error("Impression impossible : " + ex.Message);
            return false;
        }
    }

    private static StackPanel NewPanel(int widthMm, out double font)
    {
        // Every width other than 58 is laid out as 80 mm paper. The usable width is 72 × 96 / 25.4
        // ≈ 272 DIP, or 48 mm ≈ 181 DIP on 58 mm paper.
        font = widthMm == 58 ? 10.5 : 12.0;
        var px = (widthMm == 58 ? 48 : 72) * 96 / 25.4; // largeur utile en pixels DIP
        return new StackPanel { Width = px, Background = Brushes.White };
    }

    private static StackPanel NewA4Panel(out double font)
    {
        font = 13.0;                                    // A4, ≈ 180 mm utiles
        return new StackPanel { Width = 180 * 96.0 / 25.4, Background = Brushes.White, Margin = new Thickness(0) };
    }

    private static void Add(Panel p, string text, double size, FontWeight weight, TextAlignment align) =>
        p.Children.Add(new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight, TextAlignment = align,
            TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI"),
            Foreground = Brushes.Black, Margin = new Thickness(0, 1, 0, 1)
        });

    private static void Pair(Panel p, string left, string right, double size, bool bold = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The value column sizes to its content. The label takes what is left and is cut with an
        // ellipsis, so amounts are never truncated.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = new TextBlock
        {
            Text = left, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.Black,
            FontFamily = new FontFamily("Segoe UI")
        };
        var r = new TextBlock
        {
            Text = right, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(6, 0, 0, 0), Foreground = Brushes.Black,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(r, 1);
        grid.Children.Add(l); grid.Children.Add(r);
        p.Children.Add(grid);
    }

    private static void Rule(Panel p) =>
        p.Children.Add(new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Opacity = 0.6, Margin = new Thickness(0, 4, 0, 4) });

    // ---------------------------------------------------------------
    // Conception du ticket (élément visuel imprimable)
    // ---------------------------------------------------------------
    public FrameworkElement BuildReceipt(Receipt r)
    {
        // Largeur papier : 80 mm → ticket de 72 mm, 58 mm → ticket de 48 mm, en noir sur blanc.
        var panel = NewPanel(r.WidthMm, out var size);

        // A missing or unreadable logo is skipped and the ticket still prints.
        if (r.LogoPath is not null && File.Exists(r.LogoPath))
        {
            try
            {
                // OnLoad : relâche le fichier dès la lecture.
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(r.LogoPath);
                img.EndInit();
                panel.Children.Add(new Image
                {
                    Source = img, MaxHeight = 70, MaxWidth = panel.Width * 0.6,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Logo illisible");
            }
        }

        Add(panel, r.ShopName.ToUpperInvariant(), size + 3, FontWeights.Bold, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.Address)) Add(panel, r.Address, size, FontWeights.Normal, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.Phone)) Add(panel, "Tél : " + r.Phone, size, FontWeights.Normal, TextAlignment.Center);
        if (r.Duplicate) Add(panel, "*** DUPLICATA ***", size + 1, FontWeights.Bold, TextAlignment.Center);
        if (r.Cancelled) Add(panel, "*** VENTE ANNULÉE ***", size + 1, FontWeights.Bold, TextAlignment.Center);
        // Version d'essai : mention visible sur chaque ticket.
        if (r.Demo) Add(panel, "*** VERSION DÉMO ***", size + 1, FontWeights.Bold, TextAlignment.Center);
        Rule(panel);

        // On 58 mm paper the number and date do not fit on one line, so they are stacked.
        if (r.WidthMm == 58)
        {
            // Ticket 58 mm : numéro et date sur lignes distinctes.
            Add(panel, "N° " + r.Number, size, FontWeights.SemiBold, TextAlignment.Left);
            Add(panel, r.Date.ToString("dd/MM/yyyy HH:mm"), size, FontWeights.Normal, TextAlignment.Left);
        }
        else
            Pair(panel, "N° " + r.Number, r.Date.ToString("dd/MM/yyyy HH:mm"), size);
        Add(panel, "Caissier : " + r.Cashier, size, FontWeights.Normal, TextAlignment.Left);
        if (r.Customer is not null) Add(panel, "Client : " + r.Customer, size, FontWeights.Normal, TextAlignment.Left);
        Rule(panel);

        foreach (var l in r.Lines)
        {
            Add(panel, l.Name, size, FontWeights.SemiBold, TextAlignment.Left);
            // The line shows its amount before discount, and the discount follows on its own line.
            // The displayed gross is Total + Discount.
            Pair(panel, $"  {l.Quantity:0.###} × {r.Amount(l.UnitPrice)}", r.Amount(l.Total + l.Discount), size);
            if (l.Discount > 0) Pair(panel, "  Remise", "-" + r.Amount(l.Discount), size);
        }
        Rule(panel);
        // The subtotal and discounts rows appear only when there is an overall discount.
        if (r.Discount > 0)
        {
            Pair(panel, "Sous-total", r.Amount(r.Subtotal), size);
            Pair(panel, "Remises", "-" + r.Amount(r.Discount), size);
        }
        Pair(panel, "TOTAL", r.Amount(r.Total) + " " + r.Currency, size + 4, true);
        Pair(panel, "Paiement : " + r.PaymentMethod, r.Amount(r.Received), size);
        if (r.Change > 0) Pair(panel, "Monnaie rendue", r.Amount(r.Change), size);
        Rule(panel);
        Add(panel, r.Footer, size, FontWeights.SemiBold, TextAlignment.Center);

        return panel;
    }
}
