/*
 * Reads a product catalogue from an .xlsx sheet or a delimited text file into rows of strings. It
 * finds each column by matching header cells against alias lists. Each data row is then classed as
 * an error, a duplicate or ready, checked against the database and against earlier rows of the
 * same file. PreviewAsync builds the ImportRow list. CommitAsync inserts only rows whose Status is
 * Ok, in one transaction, creating missing top-level categories and initial stock entries.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Importe un catalogue depuis un fichier Excel (.xlsx) ou CSV, avec aperçu avant validation.</summary>
public sealed class ImportService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : ServiceBase(f, s, c)
{
    /// <summary>En-têtes reconnus, dans plusieurs langues (français et anglais).</summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["name"] = ["nom", "produit", "designation", "désignation", "libelle", "libellé", "name"],
        ["barcode"] = ["code-barres", "code barres", "codebarre", "code-barre", "barcode", "ean", "code"],
        ["reference"] = ["reference", "référence", "ref", "réf"],
        ["category"] = ["categorie", "catégorie", "famille", "category"],
        ["brand"] = ["marque", "brand"],
        ["purchase"] = ["prix achat", "prix d'achat", "achat", "cout", "coût", "pa"],
        ["sale"] = ["prix vente", "prix de vente", "vente", "prix", "pv"],
        ["qty"] = ["quantite", "quantité", "stock", "qte", "qté"],
        ["min"] = ["stock min", "stock minimum", "minimum", "seuil"],
        ["unit"] = ["unite", "unité", "unit"],
    };

    /// <summary>Lit le fichier, fait correspondre les colonnes et vérifie chaque ligne contre la base.</summary>
    public async Task<List<ImportRow>> PreviewAsync(string path)
    {
        Session.Require(Permission.Products);
        var table = Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? ReadXlsx(path)
            : ReadCsv(path);
        // The first row is the header, so at least two rows are needed. An empty sheet or an empty
        // file yields an empty table and also fails here.
        if (table.Count < 2) throw new BusinessException("Le fichier ne contient aucune ligne de données.");

        // Maps an alias key to a column index. Only "name" is required; any other unmapped column
        // reads as null, or as 0 for numbers.
        var map = MapHeaders(table[0]);
        if (!map.ContainsKey("name")) throw new BusinessException("Colonne « Nom » introuvable dans l'en-tête.");

        await using var db = await DbAsync();
        // Every existing barcode and product name is loaded once, so each row is checked in
        // memory. Barcodes compare exactly, names ignore case.
        var existingCodes = (await db.ProductBarcodes.Select(b => b.Code).ToListAsync()).ToHashSet();
        var existingNames = (await db.Products.Select(p => p.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These sets hold values from earlier rows of this file. The first occurrence stays ready
        // and later ones are flagged. Rows with errors never reach the sets.
        var seenCodes = new HashSet<string>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<ImportRow>();

        for (var i = 1; i < table.Count; i++)
        {
            var cells = table[i];
            // Fully blank rows are skipped and produce no ImportRow.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var errors = new List<string>();
            // Returns the trimmed cell, or null when the column is unmapped, the row is shorter
            // than the header, or the cell is blank.
            string? Get(string key) => map.TryGetValue(key, out var idx) && idx < cells.Count && !string.IsNullOrWhiteSpace(cells[idx])
                ? cells[idx].Trim() : null;
            // A missing value gives 0 with no error. Unparsable or negative text records an error
            // and also gives 0; for example "-5" adds « -5 » to the message.
            decimal Num(string key)
            {
                var t = Get(key);
                if (t is null) return 0;
                if (TryParseDecimal(t, out var d) && d >= 0) return d;
                errors.Add($"valeur invalide « {t} »");
                return 0;
            }

            var row = new ImportRow
            {
                Line = i + 1,
                Name = Get("name") ?? "",
                Barcode = Get("barcode"),
                Reference = Get("reference"),
                Category = Get("category"),
                Brand = Get("brand"),
                PurchasePrice = Num("purchase"),
                SalePrice = Num("sale"),
                Quantity = Num("qty"),
                MinStock = Num("min"),
                Unit = Get("unit"),
            };
            // Get returns null for a missing name and it becomes "", so a blank name is caught
            // here.
            if (row.Name.Length == 0) errors.Add("nom manquant");

            // The order matters: errors first, then barcode duplicates, then name duplicates. A
            // row stopped by an earlier branch adds nothing to the later sets.
            if (errors.Count > 0)
            {
                row.Status = ImportRowStatus.Error;
                row.Message = string.Join(", ", errors);
            }
            else if (row.Barcode is not null && (existingCodes.Contains(row.Barcode) || !seenCodes.Add(row.Barcode)))
            {
                // existingCodes is checked again only to tell a database duplicate from a repeat
                // inside the file.
                row.Status = ImportRowStatus.Duplicate;
                row.Message = existingCodes.Contains(row.Barcode) ? "Code-barres déjà en base" : "Code-barres en double dans le fichier";
            }
            else if (existingNames.Contains(row.Name) || !seenNames.Add(row.Name))
            {
                row.Status = ImportRowStatus.Duplicate;
                row.Message = existingNames.Contains(row.Name) ? "Produit déjà en base" : "Nom en double dans le fichier";
            }
            else row.Message = "Prêt";

            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Insère les lignes valides : catégories manquantes créées à la volée, entrée de stock initiale.</summary>
    public async Task<int> CommitAsync(IReadOnlyList<ImportRow> rows)
    {
        // The returned user's Id is recorded on stock movements and on the audit entry.
        var user = Session.Require(Permission.Products);
        // The caller's list is filtered again, so Error and Duplicate rows are never inserted
        // whatever list is passed.
        var ok = rows.Where(r => r.Status == ImportRowStatus.Ok).ToList();
        if (ok.Count == 0) return 0;

        await using var db = await DbAsync();
        // Products are saved one by one inside this transaction. If any exception occurs before
        // the commit, all of them are rolled back when the transaction is disposed.
        await using var tx = await db.Database.BeginTransactionAsync();
        // Only root categories are matched, ignoring case. A new category is added to cats, so
        // later rows naming it reuse it. SortOrder = cats.Count places it last: with 4 roots it
        // gets 4.
        var cats = await db.Categories.Where(x => x.ParentId == null).ToListAsync();
        var units = await db.Units.ToListAsync();
        foreach (var r in ok)
        {
            // The database is checked again because a barcode may have been added since the
            // preview. Throwing here aborts the whole import.
            if (r.Barcode is not null && await db.ProductBarcodes.AnyAsync(b => b.Code == r.Barcode))
                throw new BusinessException($"Ligne {r.Line} : le code-barres {r.Barcode} existe déjà.");

            Category? cat = null;
            if (r.Category is not null)
            {
                cat = cats.FirstOrDefault(x => x.Name.Equals(r.Category, StringComparison.OrdinalIgnoreCase));
                if (cat is null)
                {
                    cat = new Category { Name = r.Category, Icon = "📦", Color = "#3B82F6", SortOrder = cats.Count };
                    db.Categories.Add(cat);
                    cats.Add(cat);
                }
            }

            // A unit matches by name or by symbol, ignoring case. When there is no match or the
            // cell was blank, the first loaded unit is used.
            var unit = r.Unit is null ? null
                : units.FirstOrDefault(u => u.Name.Equals(r.Unit, StringComparison.OrdinalIgnoreCase) || u.Symbol.Equals(r.Unit, StringComparison.OrdinalIgnoreCase));
            var product = new Product
            {
                Name = r.Name, Reference = r.Reference, Category = cat, Brand = r.Brand,
                PurchasePrice = r.PurchasePrice, SalePrice = r.SalePrice, MinStock = r.MinStock,
                UnitId = unit?.Id ?? units.First().Id, CreatedAt = Now, UpdatedAt = Now,
                Barcodes = r.Barcode is null ? [] : [new ProductBarcode { Code = r.Barcode }],
            };
            db.Products.Add(product);
            // This save runs inside the transaction, so a later failing row still rolls this
            // product back.
            await db.SaveChangesAsync();

            // A zero quantity creates no stock movement.
            if (r.Quantity > 0)
                db.ApplyStock(product, r.Quantity, StockMovementType.InitialStock, user.Id, Now, "Importation");
        }
        // One audit entry covers the whole batch, and the method returns the number of Ok rows.
        db.Audit(user.Id, "Importation produits", $"{ok.Count} produits", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ok.Count;
    }

    /// <summary>Nombre décimal tolérant le format français (virgule décimale, « DA »).</summary>
    public static bool TryParseDecimal(string text, out decimal value)
    {
        // Removes spaces, non-breaking spaces and the DA/DZD currency text, ignoring case. For
        // example, "1 250,50 DA" becomes "1250,50".
        var t = text.Replace(" ", "").Replace("\u00A0", "").Replace("DA", "", StringComparison.OrdinalIgnoreCase).Replace("DZD", "", StringComparison.OrdinalIgnoreCase);
        // A comma alone is read as the decimal mark ("1250,50" → 1250.50, "1,250" → 1.25). With
        // both marks, commas are dropped as thousands separators ("1,250.5" → 1250.5).
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        else if (t.Contains(',') && t.Contains('.')) t = t.Replace(",", "");
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Each header cell is trimmed, lowercased and compared exactly with the aliases. The first
    /// column matching a key keeps it, and the break stops one cell from claiming two keys.
    /// </summary>
    private static Dictionary<string, int> MapHeaders(List<string> header)
    {
        var map = new Dictionary<string, int>();
        for (var i = 0; i < header.Count; i++)
        {
            var h = header[i].Trim().ToLowerInvariant();
            foreach (var (key, names) in Aliases)
                if (!map.ContainsKey(key) && names.Contains(h)) { map[key] = i; break; }
        }
        return map;
    }

    /// <summary>
    /// Only the first worksheet is read.
    /// </summary>
    private static List<List<string>> ReadXlsx(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var range = ws.RangeUsed();
        if (range is null) return [];
        // Numbers are read as their value, since a displayed "1,250" would parse as 1.25; other
        // cells are the displayed text, and TryParseDecimal parses them afterwards. A sheet with
        // no used range returns an empty table.
        return range.Rows().Select(r => r.Cells().Select(cell => cell.DataType == XLDataType.Number
            ? cell.GetDouble().ToString(CultureInfo.InvariantCulture) : cell.GetFormattedString()).ToList()).ToList();
    }

    /// <summary>CSV séparé par « ; » (Excel français) ou « , », guillemets tolérés.</summary>
    public static List<List<string>> ReadCsv(string path)
    {
        // The file is read as UTF-8. Zero-length lines are dropped, but lines made only of spaces
        // are kept.
        var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return [];
        // The separator is chosen by counting in the header line, and ';' wins ties. A header with
        // neither character therefore gets ';'.
        var sep = lines[0].Count(ch => ch == ';') >= lines[0].Count(ch => ch == ',') ? ';' : ',';
        // Tab is used when the header contains tabs and none of the chosen separator.
        if (lines[0].Contains('\t') && !lines[0].Contains(sep)) sep = '\t';
        return lines.Select(l => SplitCsv(l, sep)).ToList();
    }

    /// <summary>
    /// A quote switches quoted mode and is not copied into the cell. Inside quoted mode a doubled
    /// quote writes one quote. Separators inside quotes stay in the cell.
    /// </summary>
    private static List<string> SplitCsv(string line, char sep)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == sep && !quoted) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The last cell is added after the loop, so "a;b;" yields three cells, the last one empty.
        cells.Add(cur.ToString());
        return cells;
    }
}
