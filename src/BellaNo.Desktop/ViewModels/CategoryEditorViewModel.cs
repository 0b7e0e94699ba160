/*
 * Dialog form that creates or edits a category. Init must be called before the dialog is shown: it
 * records the id, fills the parent choices, selects a parent, and copies the category's fields or,
 * for a new subcategory, the parent's icon and color. Saving sends every field to the catalog
 * service; a business error is shown in Error and the dialog stays open, while success shows a
 * toast and closes with true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Formulaire de catégorie : parent, nom, description, icône, couleur, statut.</summary>
public sealed partial class CategoryEditorViewModel : DialogViewModelBase
{
    /// <summary>Emojis proposables comme icône.</summary>
    public static IReadOnlyList<string> Icons { get; } = [
        "💄", "🛒", "🧴", "🚬", "🧼", "🏠", "🥤", "📦", "👕", "👟", "👜", "🎧",
        "📱", "💻", "🔌", "🍞", "🥛", "🧃", "🍫", "🍬", "🧀", "🥩", "🐟", "🍎",
        "🥫", "☕", "🧂", "🧻", "🧽", "🧹", "🪥", "💊", "🍼", "🧸", "✏️", "🔋",
        "🎁", "🥖", "🍝", "🍚", "🫒", "🍯", "🥚", "🧈", "🍵", "💧", "🌸", "🧷",
        "💡", "🔧", "🪒", "🐾",
    ];

    /// <summary>Couleurs proposables (jetons d'identification visuelle).</summary>
    public static IReadOnlyList<string> Colors { get; } = [
        "#EC4899", "#22C55E", "#3B82F6", "#F97316", "#06B6D4", "#8B5CF6",
        "#10B981", "#64748B", "#EF4444", "#EAB308", "#14B8A6", "#A855F7",
    ];

    private readonly CatalogService _catalog;
    /// <summary>
    /// Null when creating a category; set by Init.
    /// </summary>
    private int? _id;

    [ObservableProperty]
    private string _name = "";
    [ObservableProperty]
    private string _description = "";
    [ObservableProperty]
    private CategoryOption? _parent;   // null = catégorie principale
    [ObservableProperty]
    private string _icon = "📦";
    [ObservableProperty]
    private string _color = "#3B82F6";
    [ObservableProperty]
    private bool _isActive = true;
    [ObservableProperty]
    private string? _error;

    public CategoryEditorViewModel(CatalogService catalog)
    {
        _catalog = catalog;
    }

    public List<CategoryOption> Parents { get; } = [];

    /// <summary>
    /// Depends on _id and the selected parent, so it is raised again when Parent changes and at the
    /// end of Init.
    /// </summary>
    public override string Title => _id is not null
        ? "Modifier la catégorie"
        : ParentId is null ? "Nouvelle catégorie" : "Nouvelle sous-catégorie";

    public override double DialogWidth => 720;

    private int? ParentId => Parent?.Id;

    public bool CanChangeParent { get; private set; } = true;

    public void Init(Category? category, int? parentId, IReadOnlyList<Category> all)
    {
        _id = category?.Id;
        // A category that has children cannot change parent, so only the "none" option is offered,
        // which keeps the tree at two levels. For example, editing root 3 while category 7 has
        // ParentId 3 gives false.
        CanChangeParent = category is null || all.All(c => c.ParentId != category.Id);

        Parents.Add(new CategoryOption(null, "Aucune (catégorie principale)"));
        if (CanChangeParent)
        {
            // Only root categories other than the edited one are offered; inactive ones are
            // labelled as disabled.
            foreach (var c in all.Where(c => c.ParentId is null && c.Id != category?.Id))
            {
                Parents.Add(new CategoryOption(c.Id, c.IsActive ? c.Name : $"{c.Name} (désactivée)"));
            }
        }

        // If parentId matches no option, the first option (no parent) is selected.
        Parent = Parents.FirstOrDefault(p => p.Id == parentId) ?? Parents[0];

        if (category is not null)
        {
            Name = category.Name;
            Description = category.Description ?? "";
            // An icon outside the fixed list is replaced by the default so the picker always shows
            // a choice.
            Icon = Icons.Contains(category.Icon) ? category.Icon : "📦";
            Color = category.Color;
            IsActive = category.IsActive;
        }
        else if (parentId is not null)
        {
            var p = all.FirstOrDefault(c => c.Id == parentId);
            if (p is not null)
            {
                // A new subcategory takes its parent's color, and its icon if that icon is in the
                // list.
                Icon = Icons.Contains(p.Icon) ? p.Icon : Icon;
                Color = p.Color;
            }
        }

        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanChangeParent));
    }

    partial void OnParentChanged(CategoryOption? value) => OnPropertyChanged(nameof(Title));

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Clears the message from an earlier failed attempt.
        Error = null;
        try
        {
            await _catalog.SaveCategoryAsync(_id, Name, Description, ParentId, Icon, Color, IsActive);
        }
        catch (BusinessException ex)
        {
            // Business errors stay inside the form, and returning here keeps the dialog open for
            // correction.
            Error = ex.Message;
            return;
        }
        // The name is trimmed in the message only; the untrimmed value was passed to the service.
        Toasts.Success($"Catégorie « {Name.Trim()} » enregistrée.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
