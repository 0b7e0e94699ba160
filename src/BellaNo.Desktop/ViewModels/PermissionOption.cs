/*
 * Wraps each permission flag in a checkable option so a set of checkboxes can be built from a
 * Permission value and turned back into one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Une case à cocher pour un droit ; partagée par l'écran et la fenêtre d'édition.</summary>
public sealed partial class PermissionOption : ObservableObject
{
    public PermissionOption(Permission permission, string label)
    {
        Permission = permission;
        Label = label;
    }

    public Permission Permission { get; }
    public string Label { get; }
    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// An entry counts as checked only when all of its bits are set in selected, so an entry made
    /// of several bits stays unchecked if only some of them are present.
    /// </summary>
    public static ObservableCollection<PermissionOption> All(Permission selected) =>
        new(PermissionCatalog.Items.Select(i => new PermissionOption(i.Permission, i.Label)
        {
            IsChecked = (selected & i.Permission) == i.Permission
        }));

    /// <summary>
    /// The checked flags are OR-ed together starting from None, so no checked option gives None.
    /// </summary>
    public static Permission Combine(IEnumerable<PermissionOption> options) =>
        options.Where(o => o.IsChecked)
               .Aggregate(Permission.None, (acc, o) => acc | o.Permission);
}
