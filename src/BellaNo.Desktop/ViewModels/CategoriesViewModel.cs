/*
 * Shows categories as a two-level tree and sends add, edit, activate/deactivate and reorder
 * actions to the catalog service. Navigating here loads the categories into a flat cached list,
 * and Roots is rebuilt from that list. Editing opens a CategoryEditorViewModel dialog that
 * receives the cached list so it can build its parent choices. The tree is reloaded only after an
 * action succeeds or the dialog returns true.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

[RequiresPermission(Permission.Products)]
public sealed partial class CategoriesViewModel : ViewModelBase, INavigable
{
    private readonly ShellViewModel _shell;
    private readonly CatalogService _catalog;
    /// <summary>
    /// Flat list from the last reload, passed to the editor so its parent choices match what the
    /// tree shows.
    /// </summary>
    private List<Category> _all = [];

    public CategoriesViewModel(ShellViewModel shell, CatalogService catalog)
    {
        _shell = shell;
        _catalog = catalog;
    }

    public ObservableCollection<CategoryNode> Roots { get; } = [];

    public Task OnNavigatedToAsync(object? parameter) => ReloadAsync();

    private async Task ReloadAsync()
    {
        _all = await _catalog.ListCategoriesAsync(true);
        Roots.Clear();
        // Only categories without a parent become roots, each with its direct children; a category
        // whose parent is itself a child is not shown.
        foreach (var root in _all.Where(c => c.ParentId is null))
        {
            Roots.Add(new CategoryNode(root, _all.Where(c => c.ParentId == root.Id).ToList()));
        }
    }

    [RelayCommand]
    private Task AddAsync() => EditAsync(null, null);

    [RelayCommand]
    private Task AddSubAsync(Category parent) => EditAsync(null, parent.Id);

    [RelayCommand]
    private Task EditCategoryAsync(Category category) => EditAsync(category, category.ParentId);

    private async Task EditAsync(Category? category, int? parentId)
    {
        // A new editor is resolved for each dialog, and Init must run before it is shown.
        var vm = App.Services.GetRequiredService<CategoryEditorViewModel>();
        vm.Init(category, parentId, _all);
        // A false or null result (cancel or close) skips the reload.
        if (Dialogs.Show(vm) != true)
        {
            return;
        }
        await RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Category category)
    {
        // The target state is the opposite of the current one; only deactivation asks for
        // confirmation.
        var activate = !category.IsActive;
        if (!activate)
        {
            var confirm = Dialogs.Confirm("Désactiver la catégorie",
                $"Désactiver « {category.Name} » ? Elle ne sera plus proposée sur l'accueil ni dans les fiches produits. Les produits existants sont conservés.",
                "Désactiver", danger: true);
            if (!confirm)
            {
                return;
            }
        }
        await RunAsync(async () =>
        {
            await _catalog.SetCategoryActiveAsync(category.Id, activate);
            await ReloadAsync();
        }, activate ? "Catégorie réactivée." : "Catégorie désactivée.");
    }

    [RelayCommand]
    private Task MoveUpAsync(Category category) => MoveAsync(category, -1);

    [RelayCommand]
    private Task MoveDownAsync(Category category) => MoveAsync(category, +1);

    /// <summary>
    /// Direction is -1 for up and +1 for down. The service does the reordering, and the reload
    /// shows the new order.
    /// </summary>
    private Task MoveAsync(Category category, int direction) =>
        RunAsync(async () =>
        {
            await _catalog.MoveCategoryAsync(category.Id, direction);
            await ReloadAsync();
        });

    [RelayCommand]
    private Task BackAsync() => _shell.GoAsync(nameof(ProductsViewModel));
}
