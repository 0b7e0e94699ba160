/*
 * Dialog view model for entering or editing a repair intake record. Load copies an existing repair
 * into the bound fields, or leaves them blank for a new one, and remembers its id. That id sets
 * both the title and whether saving updates or creates. SaveAsync runs through RunAsync and copies
 * the fields into a RepairInput for RepairService. On success it stores the returned record in
 * Saved and closes with true; a BusinessException instead shows its message and keeps the dialog
 * open.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Saisie d'une fiche de prise en charge.</summary>
public sealed partial class RepairEditorViewModel : DialogViewModelBase
{
    private readonly RepairService _repairs;
    /// <summary>
    /// Null means a new repair; only Load sets it, and SaveAsync uses it to choose UpdateAsync over
    /// CreateAsync.
    /// </summary>
    private int? _id;

    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _customerPhone = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _model = "";
    [ObservableProperty] private string _imei = "";
    [ObservableProperty] private string _serialNumber = "";
    [ObservableProperty] private string _issue = "";
    [ObservableProperty] private string _physicalState = "";
    [ObservableProperty] private string _depositedAccessories = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string? _error;

    public RepairEditorViewModel(RepairService repairs) => _repairs = repairs;

    public override string Title => _id == null ? "Nouvelle réparation" : "Modifier la réparation";
    public override double DialogWidth => 640;

    /// <summary>Vrai après enregistrement : <see cref="Saved"/> contient la fiche créée/modifiée.</summary>
    public Repair? Saved { get; private set; }

    public void Load(Repair? r)
    {
        _id = r?.Id;
        if (r != null)
        {
            CustomerName = r.CustomerName;
            CustomerPhone = r.CustomerPhone;
            Brand = r.Brand;
            Model = r.Model;
            // Null optional fields become empty strings so the text bindings never receive null;
            // on save RepairInput gets these empty strings rather than null.
            Imei = r.Imei ?? "";
            SerialNumber = r.SerialNumber ?? "";
            Issue = r.Issue;
            PhysicalState = r.PhysicalState ?? "";
            DepositedAccessories = r.DepositedAccessories ?? "";
            Notes = r.Notes ?? "";
        }
        // Title is computed from _id rather than being an observable property, so its change must
        // be raised by hand once _id is set.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        var input = new RepairInput
        {
            CustomerName = CustomerName,
            CustomerPhone = CustomerPhone,
            Brand = Brand,
            Model = Model,
            Imei = Imei,
            SerialNumber = SerialNumber,
            Issue = Issue,
            PhysicalState = PhysicalState,
            DepositedAccessories = DepositedAccessories,
            Notes = Notes,
        };
        try
        {
            // Saved is assigned only when the service call returns; if it throws, Saved keeps its
            // previous value.
            Saved = _id is { } id
                ? await _repairs.UpdateAsync(id, input)
                : await _repairs.CreateAsync(input);
        }
        catch (BusinessException ex)
        {
            // Only BusinessException is caught here; the message is shown and Close is skipped so
            // the user can correct the fields.
            Error = ex.Message;
            return;
        }
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
