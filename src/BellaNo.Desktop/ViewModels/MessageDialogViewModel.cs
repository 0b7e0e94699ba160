/*
 * Holds the title, message and button labels of a message box. Its kind selects the icon glyph,
 * the accent colour and the danger flag. The two commands close the dialog with true for confirm
 * and false for cancel.
 */
using CommunityToolkit.Mvvm.Input;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Boîte de message : information ou confirmation.</summary>
public sealed partial class MessageDialogViewModel : DialogViewModelBase
{
    public MessageDialogViewModel(string title, string message, string confirmText, string cancelText,
        MessageKind kind)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText;
        Kind = kind;
    }

    public override string Title { get; }
    public override double DialogWidth => 460;   // les messages restent des boîtes compactes

    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }
    public MessageKind Kind { get; }
    /// <summary>
    /// Only the Danger kind sets this flag. Question falls to the default arm of Color, and any
    /// kind not matched also gets the default arms of Glyph and Color.
    /// </summary>
    public bool IsDanger => Kind == MessageKind.Danger;

    public string Glyph => Kind switch
    {
        MessageKind.Question => "\uE9CE",   // ?
        MessageKind.Success => "\uE73E",    // ✓
        MessageKind.Danger => "\uE7BA",     // ⚠
        _ => "\uE946"                       // ⓘ
    };

    public string Color => Kind switch
    {
        MessageKind.Success => "#16A34A",
        MessageKind.Danger => "#E11D48",
        _ => "#1E6BFF"
    };

    [RelayCommand]
    private void Confirm() => Close(true);

    [RelayCommand]
    private void Cancel() => Close(false);
}
