/*
 * Pairs a category with a read-only list of its child categories.
 */
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed record CategoryNode(Category Category, IReadOnlyList<Category> Children);
