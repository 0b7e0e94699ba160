/*
 * Runs the point-of-sale screen. Barcode scans, product searches and IMEI reads add lines to one
 * shared Cart. Commands then edit quantities and discounts, hold or resume tickets, and check out
 * through SaleService. Known barcodes are kept in a local dictionary that OnNavigatedToAsync fills
 * and that scans of uncached codes extend. A semaphore runs scans one at a time, so the cache and
 * the cart are never changed by two scans at once. Most actions end by raising FocusScanRequested
 * so the view can put the cursor back in the scan field.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Media;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

[RequiresPermission(Permission.Sales)]
public sealed partial class PosViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly SaleService _sales;
    private readonly CashService _cash;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    private readonly ReceiptPrinter _printer;
    private readonly PhoneService _phones;

    public Cart Cart { get; } = new();
    public ObservableCollection<Product> SearchResults { get; } = [];
    public ObservableCollection<Customer> Customers { get; } = [];

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private CartLine? _selectedLine;
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _nextNumber = "";
    [ObservableProperty] private string? _lastScanMessage;
    [ObservableProperty] private bool _lastScanError;
    [ObservableProperty] private bool _cashOpen;
    [ObservableProperty] private int _heldCount;
    [ObservableProperty] private string _currency = "DA";

    // Codes-barres connus — recherche instantanée, à la cadence d'un lecteur code-barres.
    private readonly Dictionary<string, (Product Product, decimal Pack)> _byBarcode = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows one scan at a time. ScanAsync awaits remote lookups and dialogs, and without this
    /// lock two scans could interleave on the cache and the cart.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    /// <summary>
    /// This window is only the starting value; OnNavigatedToAsync replaces it with the shop's
    /// ScanDuplicateMs setting.
    /// </summary>
    private readonly ScanDebouncer _debouncer = new(120);

    public PosViewModel(CatalogService catalog, SaleService sales, CashService cash, SettingsService settings,
        UserSession session, ReceiptPrinter printer, PhoneService phones)
    {
        _phones = phones;
        _catalog = catalog;
        _sales = sales;
        _cash = cash;
        _settings = settings;
        _session = session;
        _printer = printer;

        // CanCheckout depends on the cart being non-empty, so any cart change re-evaluates whether
        // the checkout command can run.
        Cart.PropertyChanged += (_, _) => CheckoutCommand.NotifyCanExecuteChanged();
        // HasSearchResults is computed rather than stored, so it has to be raised by hand whenever
        // the collection changes.
        SearchResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSearchResults));
    }
    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>Demande à la vue de redonner le focus au champ de scan (recherche, dialogue fermé...).</summary>
    public event Action? FocusScanRequested;

    /// <summary>
    /// These four properties read the current session and are not observable, so OnNavigatedToAsync
    /// raises them after each navigation to pick up a possible change of user.
    /// </summary>
    public string CashierName => _session.Current?.DisplayName ?? "";
    public bool HasOpenTicket => !Cart.IsEmpty;
    public bool CanDiscount => _session.Has(Permission.PriceChange);
    public bool CanManageCash => _session.Has(Permission.Cash);

    public async Task OnNavigatedToAsync(object? parameter)
    {
        var shop = await _settings.GetAsync();
        ShopName = shop.ShopName;
        Currency = shop.Currency;
        _debouncer.WindowMs = shop.ScanDuplicateMs;
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(CanDiscount));
        OnPropertyChanged(nameof(CanManageCash));
        await ReloadCacheAsync();
        await RefreshStatusAsync();
        Customers.Clear();
        foreach (var c in await _catalog.ListCustomersAsync(null, false)) Customers.Add(c);
        // When the register is closed and the user may manage cash, entering the screen prompts at
        // once for the opening float.
        if (!CashOpen && CanManageCash) await OpenCashAsync();
        FocusScanRequested?.Invoke();
    }

    private async Task ReloadCacheAsync()
    {
        // The cache is cleared first, so barcodes removed from the catalog do not survive a
        // reload.
        _byBarcode.Clear();
        if (!_session.Has(Permission.Products)) return;
        // The whole catalog is loaded with no limit, so scans can be matched without a database
        // call. A user without Products gets an empty cache, so every scan goes through the
        // remote lookups.
        foreach (var p in await _catalog.SearchProductsAsync(null, take: int.MaxValue))
            foreach (var b in p.Barcodes) _byBarcode[b.Code] = (p, b.PackQuantity);
    }

    /// <summary>
    /// Reads the register state, the held-ticket count and the next sale number. It runs again
    /// after every sale, hold and resume so the status bar stays current.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        CashOpen = await _cash.CurrentAsync() is not null;
        HeldCount = (await _sales.HeldAsync()).Count;
        NextNumber = await _sales.PeekNextNumberAsync();
    }

    // ------------------------------------------------------------------ scan

    /// <summary>Ajoute un produit depuis le code lu (touche Entrée du champ de scan).</summary>
    public async Task ScanAsync(string raw)
    {
        // Blank input, such as a bare Enter, is ignored before the debouncer sees it.
        var code = raw.Trim();
        if (code.Length == 0) return;
        // Stopwatch ticks are converted to 100 ns units (TimeSpan ticks, with no overflow however
        // long the machine has run) so the debouncer gets a time base that does not depend on the
        // machine's Stopwatch.Frequency. A code already read inside the window is dropped before
        // the lock is taken, so a scanner that sends the same read twice adds one item, not two.
        if (!_debouncer.Accept(code, Stopwatch.GetElapsedTime(0).Ticks)) return; // double lecture
        await _scanLock.WaitAsync();
        try
        {
            // A quantity prefix is accepted only when the star is not the first character and the
            // prefix parses to a positive number. Otherwise the whole text is looked up as the
            // code, so "*123" and "0*123" are searched exactly as typed.
            decimal qty = 1;
            var star = code.IndexOf('*');
            if (star > 0 && ImportService.TryParseDecimal(code[..star], out var n) && n > 0) // « 5*6111234567890 » → 5 × produit
            {
                qty = n;
                code = code[(star + 1)..].Trim();
            }
            (Product Product, decimal Pack) hit;
            // On a cache miss the lookups run in order: phone IMEI first, then the catalog's
            // remote scan lookup, then the unknown-code path.
            if (!_byBarcode.TryGetValue(code, out hit))
            {
                var phone = await _phones.FindByCodeAsync(code); // IMEI d'un article phone
                if (phone is not null)
                {
                    // A phone unit is one specific device, so any quantity prefix is not applied
                    // here.
                    AddPhoneToCart(phone);
                    return;
                }
                var remote = await _catalog.ScanLookupAsync(code);
                if (remote is null)
                {
                    await UnknownCodeAsync(code, qty);
                    return;
                }
                hit = remote.Value;
                // The product is reloaded so that all of its barcodes are cached, not only the one
                // just scanned. The cached entries keep the product returned by the lookup, and
                // nothing is cached if the reload returns null.
                var fresh = await _catalog.GetProductAsync(hit.Product.Id);
                foreach (var b in fresh?.Barcodes ?? []) _byBarcode[b.Code] = (hit.Product, b.PackQuantity);
            }
            // The line quantity is the prefix times the pack size: "2*code" on a barcode with pack
            // 6 adds 12 units.
            AddToCart(hit.Product, qty * hit.Pack, code, hit.Pack);
        }
        finally
        {
            // Released in finally so that a failing lookup or dialog does not block every later
            // scan.
            _scanLock.Release();
        }
    }

    /// <summary>
    /// Refuses inactive products and products whose category is inactive. A product with no
    /// category passes the second check.
    /// </summary>
    private void AddToCart(Product product, decimal qty, string? barcode, decimal pack = 1)
    {
        if (!product.IsActive)
        {
            ScanError($"« {product.Name} » est désactivé.");
            return;
        }
        if (product.Category is { IsActive: false })
        {
            ScanError($"La catégorie de « {product.Name} » est désactivée.");
            return;
        }
        try
        {
            // Cart.Add may throw a BusinessException, which is shown as a scan error with its
            // sound rather than as a toast.
            var line = Cart.Add(product, qty, barcode);
            SelectedLine = line;
            LastScanError = false;
            // For a pack barcode the shown price is the unit price times the pack size, for
            // example 6 × 50 = 300.
            LastScanMessage = pack > 1
                ? $"✓ {product.Name} — conditionnement ×{pack:0.###} ({Money.Format(product.SalePrice * pack, Currency)})"
                : $"✓ {product.Name} — {Money.Format(product.SalePrice, Currency)}";
            // The stock check is only a warning and the line stays in the cart: with a stock of 10
            // and a line now at 12, the message gets "stock insuffisant" added.
            if (product.Quantity - line.Quantity < 0) LastScanMessage += "  ·  stock insuffisant";
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        catch (BusinessException ex) { ScanError(ex.Message); }
    }

    /// <summary>Scan d'un IMEI d'un article téléphone : l'appareil exact est ajouté au ticket.</summary>
    private void AddPhoneToCart(PhoneUnit unit)
    {
        var product = unit.Product;
        // Only the active flag is checked here; a null product passes, and the category is not
        // checked.
        if (product is { IsActive: false })
        {
            ScanError($"« {product.Name} » est désactivé.");
            return;
        }
        try
        {
            SelectedLine = Cart.AddPhone(unit);
            LastScanError = false;
            LastScanMessage = $"✓ {unit.Product?.Name} — IMEI {unit.Imei1} — {Money.Format(unit.SalePrice, Currency)}";
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        catch (BusinessException ex) { ScanError(ex.Message); }
    }

    /// <summary>
    /// Shared by every scan failure: sets the error flag used by the view, shows the message and
    /// plays the system Hand sound.
    /// </summary>
    private void ScanError(string message)
    {
        LastScanError = true;
        LastScanMessage = message;
        SystemSounds.Hand.Play();
    }

    /// <summary>
    /// Called from inside ScanAsync while the scan lock is held, so further scans wait until the
    /// confirmation and editor dialogs are closed.
    /// </summary>
    private async Task UnknownCodeAsync(string code, decimal qty)
    {
        ScanError($"Code inconnu : {code}");
        // Only users with Products are offered to create the missing product; everyone else
        // just gets the error sound and message.
        if (!_session.Has(Permission.Products)) return;
        if (!Dialogs.Confirm("Produit inconnu", $"Le code-barres {code} n'existe pas.\nVoulez-vous créer ce produit maintenant ?", "Créer le produit")) return;
        // The editor is taken from the application's service provider and prefilled with the
        // scanned code.
        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        await editor.LoadAsync(null, code, ProductKind.Accessory); // produit standard
        if (Dialogs.Show(editor) == true && editor.Saved is not null)
        {
            // The saved product is read back so that all of its barcodes go into the cache. The
            // pack size of the scanned code is used, or 1 if that code is no longer among its
            // barcodes.
            var product = await _catalog.GetProductAsync(editor.Saved.Id);
            if (product is null) return;
            foreach (var b in product.Barcodes) _byBarcode[b.Code] = (product, b.PackQuantity);
            var pack = product.Barcodes.FirstOrDefault(b => b.Code == code)?.PackQuantity ?? 1;
            AddToCart(product, qty * pack, code, pack);
        }
        // Focus goes back to the scan field whether the user created the product, declined, or
        // cancelled the editor.
        FocusScanRequested?.Invoke();
    }

    // ------------------------------------------------------------------ recherche

    partial void OnSearchTextChanged(string value) => SearchAsync(value);

    /// <summary>
    /// Started from OnSearchTextChanged without being awaited, so several searches can be in flight
    /// while the user types.
    /// </summary>
    private async Task SearchAsync(string text)
    {
        // Fewer than two non-blank characters clear the results without calling the catalog.
        if (text.Trim().Length < 2) { SearchResults.Clear(); return; }
        try
        {
            var results = await _catalog.SearchProductsAsync(text, take: 12);
            // If the text changed while this query ran, a newer search owns the results and this
            // one is dropped.
            if (text != SearchText) return; // requête obsolète
            SearchResults.Clear();
            foreach (var p in results) SearchResults.Add(p);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    /// <summary>
    /// A product picked from the search list is always added with quantity 1. The barcode recorded
    /// on the line is its first barcode with pack 1, or null if it has none.
    /// </summary>
    [RelayCommand]
    private void AddProduct(Product product)
    {
        AddToCart(product, 1, product.Barcodes.FirstOrDefault(b => b.PackQuantity == 1)?.Code);
        SearchText = "";
        SearchResults.Clear();
        FocusScanRequested?.Invoke();
    }

    // ------------------------------------------------------------------ ticket

    [RelayCommand]
    private void Increase(CartLine line) => Cart.SetQuantity(line, line.Quantity + 1);

    /// <summary>
    /// HasOpenTicket is raised here, and not in Increase, because lowering a quantity may leave the
    /// cart empty.
    /// </summary>
    [RelayCommand]
    private void Decrease(CartLine line)
    {
        Cart.SetQuantity(line, line.Quantity - 1);
        OnPropertyChanged(nameof(HasOpenTicket));
    }

    [RelayCommand]
    private void Remove(CartLine line)
    {
        Cart.Remove(line);
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditQuantity(CartLine line)
    {
        // PromptNumber returns null when cancelled, and in that case the line is left unchanged.
        var qty = Dialogs.PromptNumber("Quantité", line.Name, $"Quantité ({line.UnitSymbol})", line.Quantity);
        if (qty is not null)
        {
            try { Cart.SetQuantity(line, qty.Value); }
            catch (BusinessException ex) { Toasts.Error(ex.Message); }
        }
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditDiscount(CartLine line)
    {
        var user = _session.Current!;
        if (!user.Has(Permission.PriceChange)) { Toasts.Error("Vous n'êtes pas autorisé à accorder des remises."); return; }
        // An owner may discount up to the line's gross amount. Anyone else is limited to what
        // remains of their MaxDiscount after the discounts on the other lines. Example:
        // MaxDiscount 1000, cart discount 700 of which this line has 200, gives a remaining 500;
        // with gross 300 the cap is 300.
        var cap = user.IsOwner ? line.Gross : Math.Min(line.Gross, user.MaxDiscount - (Cart.DiscountTotal - line.Discount));
        // The cap can be negative when other lines already use the whole allowance, so the dialog
        // shows it clamped to zero.
        var value = Dialogs.PromptNumber("Remise", $"{line.Name}\nRemise maximale autorisée : {Money.Format(Math.Max(cap, 0), Currency)}", "Montant de la remise (DA)", line.Discount);
        if (value is not null)
        {
            // A value over the cap is refused before it reaches the Cart.
            if (value > cap) Toasts.Error("Remise supérieure à votre plafond autorisé.");
            else
            {
                try { Cart.SetDiscount(line, value.Value); }
                catch (BusinessException ex) { Toasts.Error(ex.Message); }
            }
        }
        FocusScanRequested?.Invoke();
    }

    private bool CanCheckout() => !Cart.IsEmpty;

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        if (Cart.IsEmpty) return;
        // A closed register blocks checkout. Cash managers are asked to open it, and if they
        // cancel, CashOpen stays false and checkout stops.
        if (!CashOpen)
        {
            if (!CanManageCash) { Toasts.Error("La caisse n'est pas ouverte. Demandez à un responsable de l'ouvrir."); return; }
            await OpenCashAsync();
            if (!CashOpen) return;
        }
        var methods = await _sales.PaymentMethodsAsync();
        var shop = await _settings.GetAsync();
        // The print-receipt checkbox starts from the shop setting and receives the cart total to
        // be paid.
        var payment = new PaymentViewModel(Cart.Total, methods, Currency) { PrintTicket = shop.PrintAutomatically };
        if (Dialogs.Show(payment) != true) { FocusScanRequested?.Invoke(); return; }
        // The setting is saved only when the cashier changes the checkbox.
        if (payment.PrintTicket != shop.PrintAutomatically)
        {
            shop.PrintAutomatically = payment.PrintTicket; // mémorisé pour le prochain encaissement
            await _settings.SaveInternalAsync(shop, _session.Current?.Id);
        }

        Sale? sale = null;
        // RunAsync returns false on failure, and the sale is captured inside the lambda.
        // SelectedMethod is taken as set once the payment dialog has been confirmed.
        if (!await RunAsync(async () => sale = await _sales.CompleteAsync(Cart.ToRequest(payment.SelectedMethod!.Id, payment.Received)))) { FocusScanRequested?.Invoke(); return; }
        if (sale is null) { FocusScanRequested?.Invoke(); return; }
        // The cart is cleared only after the sale is recorded, so a failed checkout leaves the
        // ticket intact.
        Cart.Clear();
        OnPropertyChanged(nameof(HasOpenTicket));
        LastScanError = false;
        LastScanMessage = sale.ChangeGiven > 0 ? $"Vente {sale.Number} enregistrée · Monnaie à rendre : {Money.Format(sale.ChangeGiven, Currency)}" : $"Vente {sale.Number} enregistrée";
        Toasts.Success(LastScanMessage);
        // Refreshes the status bar, including the next sale number now that this sale has taken
        // one.
        await RefreshStatusAsync();
        if (payment.PrintTicket)
        {
            // The receipt is built from the sale as read back from storage. The sale is marked
            // printed only when the printer reports success, and a print failure does not undo the
            // sale.
            var saved = await _sales.GetAsync(sale.Id);
            var printed = saved is not null && await _printer.PrintReceiptAsync(Receipt.From(saved, shop), automatic: true);
            if (printed) await _sales.MarkPrintedAsync(sale.Id);
        }
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task HoldAsync()
    {
        if (Cart.IsEmpty) return;
        // A null result means the dialog was cancelled; an empty label is accepted and the ticket
        // is held without a name.
        var label = Dialogs.Prompt("Mettre en attente", "Le ticket sera conservé et pourra être repris plus tard.", "Nom ou repère (facultatif)", "");
        if (label is null) { FocusScanRequested?.Invoke(); return; }
        if (await RunAsync(() => _sales.HoldAsync(Cart, label), "Ticket mis en attente."))
        {
            Cart.Clear();
            OnPropertyChanged(nameof(HasOpenTicket));
            await RefreshStatusAsync();
        }
        FocusScanRequested?.Invoke();
    }

    /// <summary>Fin de session : le ticket en cours est mis en attente au nom du caissier
    /// pour ne pas être perdu, puis le panier est vidé.</summary>
    public async Task HoldForExitAsync()
    {
        // Not wrapped in RunAsync, so a failure to hold reaches the caller and the cart is cleared
        // only after the hold succeeded.
        if (Cart.IsEmpty) return;
        await _sales.HoldAsync(Cart, "Session " + CashierName);
        Cart.Clear();
    }

    [RelayCommand]
    private async Task ShowHeldAsync()
    {
        // If the user declines to set aside the current ticket, the method returns at once,
        // skipping the status refresh and the focus request.
        var vm = new HeldSalesViewModel(_sales);
        await vm.LoadAsync();
        if (Dialogs.Show(vm) == true && vm.ResumeId is { } id)
        {
            if (!Cart.IsEmpty && !Dialogs.Confirm("Ticket en cours", "Le ticket actuel sera mis en attente avant de reprendre l'autre. Continuer ?", "Confirmer")) return;
            if (!Cart.IsEmpty) await _sales.HoldAsync(Cart, "Session " + CashierName);
            // ResumeAsync loads the held ticket into the shared Cart instance that the view is
            // bound to.
            await RunAsync(() => _sales.ResumeAsync(id, Cart));
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        // Runs even when the dialog was cancelled, so the held count stays correct.
        await RefreshStatusAsync();
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelTicket()
    {
        if (Cart.IsEmpty) return;
        // Only the local cart is discarded; no sale exists yet, so nothing is stored.
        if (Dialogs.Confirm("Annuler le ticket", "Vider le ticket en cours ? Aucune vente n'a encore été enregistrée.", "Vider le ticket", true))
        {
            Cart.Clear();
            LastScanMessage = null;
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task OpenCashAsync()
    {
        // The register state is checked again first, so an already-open register is not opened a
        // second time.
        if (await _cash.CurrentAsync() is not null) { CashOpen = true; return; }
        var amount = Dialogs.PromptNumber("Ouverture de caisse", "Comptez le fonds de caisse avant de commencer les ventes.", "Fonds initial (DA)", 0);
        if (amount is null) return;
        if (await RunAsync(() => _cash.OpenAsync(amount.Value), "Caisse ouverte.")) CashOpen = true;
        FocusScanRequested?.Invoke();
    }
}
