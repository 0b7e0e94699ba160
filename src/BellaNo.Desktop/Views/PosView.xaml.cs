using BellaNo.Application;
using BellaNo.Desktop.ViewModels;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;

namespace BellaNo.Desktop.Views;

/// <summary>
/// POS screen. Scanner input is kept in a single always-available text box so
/// USB/keyboard-wedge barcode scanners can keep sending text and Enter or Tab even after
/// the cashier edits a quantity or changes the search box.
/// </summary>
public partial class PosView : UserControl
{
    public PosView()
    {
        // Unsubscribes the old view model before subscribing the new one, so a swapped DataContext
        // never leaves a stale view model able to pull focus here.
        InitializeComponent();

        // Loaded subscribes again what Unloaded detached, once, when the view comes back with the
        // same view model.
        Loaded += (_, _) =>
        {
            if (DataContext is PosViewModel vm) { vm.FocusScanRequested -= FocusScan; vm.FocusScanRequested += FocusScan; }
            FocusScan();
        };
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PosViewModel old) old.FocusScanRequested -= FocusScan;
            if (e.NewValue is PosViewModel vm) vm.FocusScanRequested += FocusScan;
        };
        // Detaches from the current view model so an unloaded view stops reacting to its focus
        // requests.
        Unloaded += (_, _) =>
        {
            if (DataContext is PosViewModel vm) vm.FocusScanRequested -= FocusScan;
        };

        ScanBox.PreviewKeyDown += ScanBox_PreviewKeyDown;
        // Deferred at Input priority so the reclaim check sees the element that actually took
        // focus rather than the one being left.
        ScanBox.LostKeyboardFocus += (_, _) =>
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (ShouldReclaimFocus()) FocusScan();
            }));
        PreviewTextInput += RedirectTyping;
        PreviewKeyDown += Shortcuts;
    }

    /// <summary>
    /// Null while the DataContext is anything other than a PosViewModel, so every shortcut and scan
    /// becomes a no-op.
    /// </summary>
    private PosViewModel? Vm => DataContext as PosViewModel;

    private void ScanBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Scanners end a code with Enter or Tab; handling both here stops Tab moving focus out of
        // the box and Enter reaching a default button.
        if (e.Key is not (Key.Tab or Key.Enter)) return;

        var barcode = ScanBox.Text;
        // Cleared before the scan is dispatched so the next code can start arriving while the
        // lookup runs.
        ScanBox.Clear();
        e.Handled = true;

        if (string.IsNullOrWhiteSpace(barcode))
        {
            // An empty Enter only checks out when Ctrl is held, so a stray terminator from the
            // scanner cannot complete a sale.
            if (Vm?.CheckoutCommand.CanExecute(null) == true &&
                e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Vm.CheckoutCommand.Execute(null);
            }
            return;
        }

        // Fire-and-forget; the returned task is not awaited, so any error handling has to live
        // inside ScanAsync.
        Vm?.ScanAsync(barcode);
    }

    private void Shortcuts(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        // Cart editing keys are skipped while the search box has focus so Delete, + and - keep
        // editing the search text.
        var searchFocused = Keyboard.FocusedElement == SearchBox;

        switch (e.Key)
        {
            // When checkout cannot execute, F12 falls through unhandled instead of being
            // swallowed.
            case Key.F12 when vm.CheckoutCommand.CanExecute(null):
                vm.CheckoutCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.F8:
                vm.HoldCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.F9:
                vm.ShowHeldCommand.Execute(null);
                e.Handled = true;
                break;

            // Escape clears the search only when the search box has focus, then returns input to
            // the scanner.
            case Key.Escape when searchFocused:
                vm.SearchText = "";
                FocusScan();
                e.Handled = true;
                break;

            case Key.Delete when !searchFocused &&
                vm.SelectedLine is { } removeLine:
                vm.RemoveCommand.Execute(removeLine);
                e.Handled = true;
                break;

            case Key.Add when !searchFocused &&
                vm.SelectedLine is { } increaseLine:
                vm.IncreaseCommand.Execute(increaseLine);
                e.Handled = true;
                break;

            case Key.Subtract when !searchFocused &&
                vm.SelectedLine is { } decreaseLine:
                vm.DecreaseCommand.Execute(decreaseLine);
                e.Handled = true;
                break;
        }
    }

    /// <summary>Any printable keystroke that isn't already going somewhere (a TextBox /
    /// PasswordBox) becomes scan input instead — covers a button being the focused
    /// control, e.g. a hardware scanner firing keystrokes while no text field holds focus.</summary>
    private void RedirectTyping(object sender, TextCompositionEventArgs e)
    {
        // Keystrokes aimed at a text or password field are left alone so typing there is not
        // diverted.
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;
        ScanBox.Focus();
        // The caret is moved to the end so further scanner characters append in order.
        ScanBox.AppendText(e.Text);
        ScanBox.CaretIndex = ScanBox.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the scanner TextBox focused (when nothing else is being typed into) only while
    /// this view is actually on screen and the main window is active — without the
    /// <c>IsVisible</c>/<c>IsActive</c> guards a lost-focus-reclaim callback fires even
    /// while the user is using a different tab (or another application), silently yanking
    /// keyboard focus back to the POS scan box and stealing everything they type.
    /// </summary>
    private bool ShouldReclaimFocus()
    {
        if (!IsVisible) return false;
        var window = Window.GetWindow(this);
        if (window is null || !window.IsActive) return false;
        // Combo boxes, and elements templated inside one, are excluded so opening a drop-down does
        // not snap focus back while an item is being chosen.
        return Keyboard.FocusedElement is not (TextBox or PasswordBox or ComboBox or ComboBoxItem)
            && (Keyboard.FocusedElement as FrameworkElement)?.TemplatedParent is not ComboBox;
    }

    private void FocusScan()
    {
        // Before Loaded the template parts are not ready to take focus; the Loaded handler calls
        // this again.
        if (!IsLoaded) return;
        // Queued on the dispatcher so it runs after the focus change currently being processed,
        // instead of being overridden by it.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            ScanBox.Focus();
            Keyboard.Focus(ScanBox);
        }));
    }
}
