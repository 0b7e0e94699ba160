/*
 * Describes one home screen tile, including the view model it opens and an optional permission.
 */
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed record HomeTile(string Name, string Description, string Icon, string Color, string ViewModel,
    object? Parameter, Permission? Permission);
