/*
 * Edits one customer or supplier in a dialog. The caller first calls LoadCustomer or LoadSupplier,
 * which records the mode and id and copies the fields into the bound properties. SaveAsync then
 * checks the name and sends a PartyInput to the matching catalog save method. The mode and id set
 * at load decide both the title and which save is called, so a load should come before saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Création / modification d'un client ou d'un fournisseur (nom, téléphone, adresse, notes, actif).</summary>
public sealed partial class PartyEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    /// <summary>
    /// A null id means a new entry, and it is passed unchanged to the save call.
    /// </summary>
    private int? _id;
    private bool _isCustomer;

    public PartyEditorViewModel(CatalogService catalog) => _catalog = catalog;

    public override string Title => (_id is null ? "Nouveau " : "Modifier le ") + (_isCustomer ? "client" : "fournisseur");
    public override double DialogWidth => 520;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// A null argument loads blank fields with IsActive true, which is the state for a new entry.
    /// </summary>
    public void LoadSupplier(Supplier? s) => Load(false, s?.Id, s?.Name, s?.Phone, s?.Address, s?.Notes, s?.IsActive ?? true);
    public void LoadCustomer(Customer? c) => Load(true, c?.Id, c?.Name, c?.Phone, c?.Address, c?.Notes, c?.IsActive ?? true);

    private void Load(bool customer, int? id, string? name, string? phone, string? address, string? notes, bool active)
    {
        _isCustomer = customer;
        _id = id;
        Name = name ?? ""; Phone = phone ?? ""; Address = address ?? ""; Notes = notes ?? "";
        IsActive = active;
        // Title is computed, so it has to be raised by hand after the mode and id change.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Clearing Error first stops an earlier message from lingering, and a blank or
        // whitespace-only name is rejected before the service is called.
        Error = null;
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Le nom est obligatoire."; return; }
        // The fields go untrimmed into PartyInput, and only the toast trims the name.
        var input = new PartyInput(Name, Phone, Address, Notes, IsActive);
        try
        {
            // A BusinessException from either save is shown inline through Error and keeps the
            // dialog open, while other exceptions reach RunAsync.
            if (_isCustomer) await _catalog.SaveCustomerAsync(_id, input);
            else await _catalog.SaveSupplierAsync(_id, input);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Toasts.Success($"« {Name.Trim()} » enregistré.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
