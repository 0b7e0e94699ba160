/*
 * Asks for a single text value and checks it on confirm. A required field must not be blank. When
 * Numeric is set, the text must parse as a non-negative decimal, which is then stored in Number.
 * Any failure sets Error and leaves the dialog open; only a valid value closes it with true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Saisie d'un champ unique (remise, commentaire, quantité…).</summary>
public sealed partial class PromptDialogViewModel : DialogViewModelBase
{
    private readonly bool _required;

    public PromptDialogViewModel(string title, string message, string label, string? initial,
        bool required, bool multiline)
    {
        _required = required;
        Title = title;
        Message = message;
        Label = label;
        Multiline = multiline;
        // The backing field is assigned directly, so the initial value raises no change
        // notification.
        _value = initial;
    }

    public override string Title { get; }
    public override double DialogWidth => 480;

    public string Message { get; }
    public string Label { get; }
    public bool Multiline { get; }
    public bool Numeric { get; init; }
    /// <summary>
    /// Stays 0 unless Numeric is set and Confirm succeeds.
    /// </summary>
    public decimal Number { get; private set; }

    [ObservableProperty] private string? _value;
    [ObservableProperty] private string? _error;

    [RelayCommand]
    private void Confirm()
    {
        // The required check runs first, so blank text on a numeric prompt gets the "required"
        // message rather than the number message.
        if (_required && string.IsNullOrWhiteSpace(Value))
        {
            Error = "Ce champ est obligatoire.";
            return;
        }
        if (Numeric)
        {
            // A negative number fails just like text that does not parse, so "-2" is refused with
            // the same message.
            if (!ImportService.TryParseDecimal(Value, out var n) || n < 0)
            {
                Error = "Saisissez un nombre valide.";
                return;
            }
            Number = n;
        }
        Close(true);
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
