/*
 * Drives a product list screen. It builds a two-level category picker and loads products from the
 * catalog through ReloadAsync whenever the search text, category or status filter changes. It also
 * offers commands to create, edit, delete, (de)activate, import and print barcode labels.
 * Navigation sets the kind, category or search text while _loading is raised, so the
 * property-change hooks stay quiet, and then reloads once. Each reload takes a ticket from _seq so
 * only the latest search fills Products, and reloads keep the selected product by Id when it is
 * still listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Desktop.Services;

namespace BellaNo.Desktop.ViewModels;

/// <summary>
/// A null Id is the "all categories" entry; ReloadAsync passes the Id straight to the search, so
/// null means no category filter.
/// </summary>
public sealed record CategoryOption(int? Id, string Label);

[RequiresPermission(Permission.Products)]
public sealed partial class ProductsViewModel : ViewModelBase, INavigable
{
    private readonly ShellViewModel _shell;

    private readonly CatalogService _catalog;

    private readonly UserSession _session;

    private readonly AdminService _admin;

    private readonly ReceiptPrinter _printer;

    /// <summary>
    /// Raised while OnNavigatedToAsync sets several filters at once; Refresh returns early while it
    /// is true, so setup triggers a single reload instead of one per property.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Counter of reload requests; each ReloadAsync keeps its own copy and drops its results if a
    /// newer call has bumped this in the meantime.
    /// </summary>
    private int _seq;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private CategoryOption? _selectedCategory;

    /// <summary>
    /// Compared with the literals "Active" and "Inactive" in ReloadAsync; any other value lists
    /// active and inactive products together.
    /// </summary>
    [ObservableProperty]
    private string _statusFilter = "Active";

    [ObservableProperty]
    private Product? _selected;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageTitle))]
    private ProductKind? _kind;

    public bool IsOwner => _session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task DeleteAsync(Product? product)
    {
        if (product == null)
        {
            return;
        }

        if (!Dialogs.Confirm("Supprimer le produit", "Supprimer définitivement « " + product.Name + " » ?", "Supprimer", danger: true))
        {
            return;
        }

        // The list is reloaded only when RunAsync reports that the delete succeeded.
        if (await RunAsync(() => _admin.DeleteProductAsync(product.Id), "Produit supprimé."))
        {
            await ReloadAsync();
        }
    }

    public ProductsViewModel(ShellViewModel shell, CatalogService catalog, UserSession session, AdminService admin, ReceiptPrinter printer)
    {
        _shell = shell;
        _catalog = catalog;
        _session = session;
        _admin = admin;
        _printer = printer;
    }

    public ObservableCollection<Product> Products { get; } = new ObservableCollection<Product>();

    public ObservableCollection<CategoryOption> CategoryOptions { get; } = new ObservableCollection<CategoryOption>();

    public string PageTitle
    {
        get
        {
            return Kind switch
            {
                ProductKind.Accessory => "Accessoires",
                ProductKind.Part => "Pièces détachées",
                ProductKind.Phone => "Modèles de téléphones",
                _ => "Produits",
            };
        }
    }

    public bool CanManage => _session.Has(Permission.Products);

    public bool ShowPurchasePrice => _session.Has(Permission.CostPrices);

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // The categories are read first, so a failed read leaves the flag down.
        List<Category> list = await _catalog.ListCategoriesAsync(true);
        _loading = true;
        // A parameter that isn't a ProductKind clears Kind, so a category or text parameter opens
        // the all-kinds view.
        Kind = parameter as ProductKind?;
        CategoryOptions.Clear();
        CategoryOptions.Add(new CategoryOption(null, "Toutes les catégories"));
        // Only roots and their direct children are listed, with children indented behind a marker;
        // a category nested deeper than that gets no entry.
        foreach (Category root in list.Where(c => !c.ParentId.HasValue))
        {
            CategoryOptions.Add(new CategoryOption(root.Id, root.Name));
            foreach (Category child in list.Where(c => c.ParentId == root.Id))
            {
                CategoryOptions.Add(new CategoryOption(child.Id, "    › " + child.Name));
            }
        }

        Category? category = parameter as Category;
        // A category with no matching option falls back to the first entry, "all categories".
        SelectedCategory = ((category == null) ? CategoryOptions[0] : (CategoryOptions.FirstOrDefault(o => o.Id == category.Id) ?? CategoryOptions[0]));
        // Search text is only replaced for a string parameter; otherwise the previous text stays.
        if (parameter is string text)
        {
            SearchText = text;
        }

        _loading = false;
        await ReloadAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        Refresh();
    }

    partial void OnSelectedCategoryChanged(CategoryOption? value)
    {
        Refresh();
    }

    partial void OnStatusFilterChanged(string value)
    {
        Refresh();
    }

    /// <summary>
    /// async void because the generated property-change hooks can't await; errors are caught here
    /// and shown as toasts, so none escape the handler.
    /// </summary>
    private async void Refresh()
    {
        if (_loading)
        {
            return;
        }

        try
        {
            await ReloadAsync();
        }
        catch (BusinessException ex)
        {
            Toasts.Error(ex.Message);
        }
        catch (Exception ex)
        {
            Toasts.Error("Chargement des produits impossible : " + ex.Message);
        }
    }

    private async Task ReloadAsync()
    {
        // Example: typing two letters starts reloads 1 and 2; if reload 1 finishes last, _seq is
        // already 2 and its stale list is thrown away.
        int seq = ++_seq;
        // Inactive products are requested whenever the filter isn't "Active"; for "Inactive" the
        // result is then narrowed locally to inactive ones.
        List<Product> list = await _catalog.SearchProductsAsync(SearchText, SelectedCategory?.Id, StatusFilter != "Active", int.MaxValue, Kind);
        if (seq != _seq)
        {
            return;
        }

        if (StatusFilter == "Inactive")
        {
            list = list.Where(p => !p.IsActive).ToList();
        }

        // The selection is remembered by Id because Products is cleared and refilled; if that
        // product is no longer listed, Selected becomes null.
        int? selectedId = Selected?.Id;
        Products.Clear();
        foreach (Product item in list)
        {
            Products.Add(item);
        }

        Selected = Products.FirstOrDefault(p => p.Id == selectedId);
        Count = Products.Count;
    }

    [RelayCommand]
    private async Task NewProductAsync()
    {
        if (!CanManage)
        {
            return;
        }

        ProductEditorViewModel vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        // With no Kind set, a new product starts as an accessory; the list reloads only if loading
        // succeeded and the dialog returned true.
        if (await RunAsync(() => vm.LoadAsync(null, null, Kind ?? ProductKind.Accessory)) && Dialogs.Show(vm) == true)
        {
            await ReloadAsync();
        }
    }

    [RelayCommand]
    private async Task EditAsync(Product? product)
    {
        product ??= Selected;
        if (product == null)
        {
            return;
        }

        if (!CanManage)
        {
            return;
        }

        ProductEditorViewModel vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        if (await RunAsync(() => vm.LoadAsync(product.Id, null, ProductKind.Accessory)) && Dialogs.Show(vm) == true)
        {
            await ReloadAsync();
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Product? product)
    {
        product ??= Selected;
        if (product == null || !CanManage)
        {
            return;
        }

        bool activate = !product.IsActive;
        if (!(activate ? Dialogs.Confirm("Réactiver le produit", "Réactiver « " + product.Name + " » ? Il sera de nouveau proposé à la vente.", "Réactiver") : Dialogs.Confirm("Désactiver le produit", "Désactiver « " + product.Name + " » ? Il ne sera plus proposé à la vente (l'historique est conservé).", "Désactiver", danger: true)))
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The reload sits inside the same delegate, so it runs only after the update has
            // completed.
            await _catalog.SetProductActiveAsync(product.Id, activate);
            await ReloadAsync();
        }, activate ? "Produit réactivé." : "Produit désactivé.");
    }

    [RelayCommand]
    private Task OpenCategoriesAsync()
    {
        return _shell.GoAsync("CategoriesViewModel", null);
    }

    [RelayCommand]
    private async Task PrintLabelAsync(Product? product)
    {
        int defaultCopies = 1;
        product ??= Selected;
        if (product == null)
        {
            return;
        }

        // Prefers the single-unit barcode (PackQuantity 1), otherwise the first barcode of any
        // pack size.
        string? code = product.Barcodes.FirstOrDefault(b => b.PackQuantity == 1m)?.Code
                       ?? product.Barcodes.FirstOrDefault()?.Code;
        if (code == null)
        {
            Toasts.Warning("Ce produit n'a pas de code-barres. Ouvrez sa fiche et cliquez sur « Générer ».");
            return;
        }
        if (Dialogs.PromptNumber("Étiquettes", "Nombre d'étiquettes pour « " + product.Name + " ».", "Exemplaires", defaultCopies) is not { } copies)
        {
            return;
        }

        // Accepts whole numbers from 1 to 200: 2.5 fails the Floor check and 0 or 201 fail the
        // range, which also keeps the int cast below exact.
        if (copies < 1m || copies > 200m || copies != decimal.Floor(copies))
        {
            Toasts.Warning("Nombre d'exemplaires : de 1 à 200.");
        }
        else
        {
            // Each label carries the product name and its sale price formatted with "DA", together
            // with the chosen barcode.
            await _printer.PrintLabelAsync("Étiquette " + product.Name, [product.Name, Money.Format(product.SalePrice, "DA")], code, (int)copies);
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanManage)
        {
            return;
        }

        ImportProductsViewModel importProductsViewModel = App.Services.GetRequiredService<ImportProductsViewModel>();
        // The list is reloaded only when the import dialog returns true.
        if (Dialogs.Show(importProductsViewModel) == true)
        {
            await ReloadAsync();
        }
    }
}
