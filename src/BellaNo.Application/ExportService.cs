/*
 * Writes a report as either a PDF file or an Excel workbook. A report here is a title, a list of
 * label and value summary pairs, and a list of tabular sections. ToPdf lays text out from the top
 * of each page with a running vertical cursor and opens a new page whenever the next line would
 * cross the bottom margin. ToExcel puts the title and summary on a first sheet and gives each
 * section its own sheet. Both turn cell values into text through Text, which uses French number
 * and date formats. Excel alone keeps decimals and integers as numeric cells.
 */
using System.Globalization;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace BellaNo.Application;

/// <summary>Exports PDF et Excel : un titre, des lignes de synthèse, puis un tableau par section.</summary>
public static class ExportService
{
    /// <summary>
    /// Holds one table. Each row's cells line up with Headers by position, and the rows keep raw
    /// values that each export formats in its own way.
    /// </summary>
    public sealed record Section(string Title, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<object?>> Rows);

    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Turns a value into French text. Null becomes an empty string, and a decimal always shows two
    /// decimals, so 1234.5m becomes "1 234,50" with a space-like group separator and a comma. Other
    /// formattable values such as dates and integers use the French culture's default format.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "",
        decimal d => d.ToString("N2", French),
        IFormattable f => f.ToString(null, French),
        _ => value.ToString() ?? "",
    };

    public static void ToPdf(string path, string shopName, string title, IReadOnlyList<(string, string)> summary, IReadOnlyList<Section> sections)
    {
        using var document = new PdfDocument();
        document.Info.Title = title;
        var bold = new XFont("DejaVu Sans", 14, XFontStyle.Bold);
        var header = new XFont("DejaVu Sans", 9, XFontStyle.Bold);
        var body = new XFont("DejaVu Sans", 9);
        const double margin = 40, lineHeight = 14;
        // Both are assigned by the first NewPage call below, before anything is drawn.
        PdfPage page = null!;
        XGraphics gfx = null!;
        double y = 0;

        // Disposes the previous page's graphics before opening the next page, then puts the cursor
        // back at the top margin.
        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            gfx = XGraphics.FromPdfPage(page);
            y = margin;
        }
        // Moves to a new page first if this line would cross the bottom margin. The text is
        // shifted down by the font size so that it sits inside the band that starts at y.
        void Line(string text, XFont font, double x = margin)
        {
            if (y + lineHeight > page.Height.Point - margin) NewPage();
            gfx.DrawString(text, font, XBrushes.Black, new XPoint(x, y + font.Size));
            y += lineHeight;
        }
        // Every column in a row has the same width. Each cell is trimmed from the right, one
        // character at a time, until it measures at most width minus 4 points, and at least one
        // character is always kept. For example, with a width of 103, the drawn text must measure
        // 99 points or less.
        void Row(IEnumerable<string> cells, XFont font, double width)
        {
            if (y + lineHeight > page.Height.Point - margin) NewPage();
            var x = margin;
            foreach (var cell in cells)
            {
                var fitted = cell;
                while (fitted.Length > 1 && gfx.MeasureString(fitted, font).Width > width - 4) fitted = fitted[..^1];
                gfx.DrawString(fitted, font, XBrushes.Black, new XPoint(x, y + font.Size));
                x += width;
            }
            y += lineHeight;
        }

        NewPage();
        Line(shopName, header);
        Line(title, bold);
        // Leaves half a blank line between the title and the summary lines.
        y += lineHeight / 2;
        foreach (var (label, value) in summary) Line($"{label} : {value}", body);
        foreach (var section in sections)
        {
            y += lineHeight;
            Line(section.Title, header);
            // Splits the width between the margins evenly over the headers. On a 595-point-wide
            // page with 5 headers, each column is (595 - 80) / 5 = 103 points. Math.Max keeps a
            // section with no headers from dividing by zero.
            var width = (page.Width.Point - 2 * margin) / Math.Max(1, section.Headers.Count);
            Row(section.Headers, header, width);
            foreach (var row in section.Rows) Row(row.Select(Text), body, width);
        }
        // Disposes the last page's graphics before the document is saved.
        gfx.Dispose();
        document.Save(path);
    }

    public static void ToExcel(string path, string title, IReadOnlyList<(string, string)> summary, IReadOnlyList<Section> sections)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Synthèse");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        // The summary starts on row 3, which leaves row 2 blank under the bold title.
        var r = 3;
        foreach (var (label, value) in summary)
        {
            sheet.Cell(r, 1).Value = label;
            sheet.Cell(r++, 2).Value = value;
        }
        sheet.Columns().AdjustToContents();

        // One sheet per section, named by its title (the callers' titles are short and distinct).
        foreach (var section in sections)
        {
            var ws = workbook.Worksheets.Add(section.Title);
            for (var c = 0; c < section.Headers.Count; c++)
            {
                ws.Cell(1, c + 1).Value = section.Headers[c];
                ws.Cell(1, c + 1).Style.Font.Bold = true;
            }
            // Data starts on row 2, below the bold headers. A null value becomes a blank cell,
            // decimals and ints stay numeric so they can still be summed, and any other value is
            // written as its French text from Text.
            for (var i = 0; i < section.Rows.Count; i++)
                for (var c = 0; c < section.Rows[i].Count; c++)
                    ws.Cell(i + 2, c + 1).Value = section.Rows[i][c] switch
                    {
                        null => Blank.Value,
                        decimal d => d,
                        int n => n,
                        var v => Text(v),
                    };
            ws.Columns().AdjustToContents();
        }
        workbook.SaveAs(path);
    }
}
