/*
 * Runs the activation screen. The constructor shows the status message and licensee from a license
 * check. The commands export an activation request, copy the machine code, or import a license
 * file. After a successful import, AfterLicenseAsync on the main view model takes over.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Licensing;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class ActivationViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly LicenseService _license;

    public ActivationViewModel(MainViewModel main, LicenseService license, LicenseCheck check)
    {
        _main = main;
        _license = license;
        StatusMessage = check.Message;
        // Null when the check carries no data. Lifetime licenses show only the shop name; other
        // licenses add the expiry date in day/month/year form.
        LicensedTo = check.Data is null
            ? null
            : check.Data.IsLifetime ? check.Data.ShopName : $"{check.Data.ShopName} — expirée le {check.Data.ExpiryDate:dd/MM/yyyy}";
        _shopName = "";
        _phone = "";
    }

    /// <summary>
    /// Read from the service on each access, so this class keeps no copy of the code.
    /// </summary>
    public string MachineCode => _license.MachineCode;
    public string StatusMessage { get; }
    public string? LicensedTo { get; }

    [ObservableProperty] private string _shopName;
    [ObservableProperty] private string _phone;

    [RelayCommand]
    private Task ExportRequestAsync() => RunAsync(async () =>
    {
        // The suggested file name embeds the machine code. A null path means the dialog gave no
        // file, and the command ends without exporting.
        var path = Dialogs.SaveFile("Demande d'activation BellaNo (*.mcreq)|*.mcreq", $"demande-activation-{MachineCode}.mcreq");
        if (path is null) return;
        await _license.ExportRequestAsync(path, ShopName, Phone);
        Toasts.Success("Demande d'activation enregistrée. Remettez ce fichier à votre fournisseur BellaNo.");
    });

    [RelayCommand]
    private void CopyCode()
    {
        System.Windows.Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    [RelayCommand]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var path = Dialogs.OpenFile("Licence BellaNo (*.mclicklic)|*.mclicklic", "Importer le fichier de licence");
        if (path is null) return;
        var result = await _license.ImportAsync(path);
        // An invalid result is rethrown as a BusinessException carrying the check's message. The
        // success toast and AfterLicenseAsync then never run.
        if (!result.IsValid) throw new BusinessException(result.Message);
        // The ! relies on a valid result carrying Data.
        Toasts.Success($"Licence activée pour {result.Data!.ShopName}.");
        await _main.AfterLicenseAsync();
    });
}
