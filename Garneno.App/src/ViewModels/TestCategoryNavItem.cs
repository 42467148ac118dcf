using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>A node in the automated-test drill-down tree.</summary>
/// <remarks>
/// <para>
/// A node is either a <b>category</b> — it carries child nodes and owns no tests itself — or a
/// <b>fixture</b>, a leaf that owns a slice of the discovered tests by namespace prefix.
/// </para>
/// <para>
/// One record models both levels (a fixture simply has an empty <see cref="Children"/>).
/// <see cref="ParentKey"/> is set to the owning category's <see cref="Key"/> for fixtures nested
/// inside a group and left null for top-level fixtures.
/// </para>
/// </remarks>
public sealed record TestCategoryNavItem(string Key, string Label, string NamespacePrefix, string ParentKey = null)
{
    /// <summary>The child nodes of a category; empty for a leaf fixture.</summary>
    /// <remarks>
    /// <para>
    /// Rules of the road: never null by default — defaults to the shared empty array so callers
    /// enumerate it without guarding.
    /// </para>
    /// </remarks>
    public IReadOnlyList<TestCategoryNavItem> Children { get; init; } = [];
}
