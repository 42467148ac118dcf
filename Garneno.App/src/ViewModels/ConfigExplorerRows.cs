/*
 * View models for a configuration explorer. ConfigTreeNodeViewModel wraps one ConfigNode,
 * classifies its sensitivity once, and shows a fixed mask instead of a secret's value until
 * RevealSecret unmasks it and reports the node's path through a callback. Child node view models
 * are built the first time Children is read and then cached, and each child shares the parent's
 * reveal callback. ConfigSourceRow copies a source's fields into an immutable row, with an
 * optional label override and a formatted node count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Config;

namespace Garneno.App.ViewModels;

public sealed record ConfigPathSplit(IReadOnlyList<string> ConfigPaths, IReadOnlyList<string> RemainingPaths);

public sealed partial class ConfigTreeNodeViewModel : ObservableObject
{
    /// <summary>
    /// The mask has a fixed length, so it says nothing about how long the hidden value is.
    /// </summary>
    internal const string SecretMask = "••••••••";

    private readonly ConfigNode _node;
    private readonly Action<ConfigNodePath> _onSecretRevealed;
    private System.Collections.ObjectModel.ObservableCollection<ConfigTreeNodeViewModel>? _children;

    public ConfigTreeNodeViewModel(ConfigNode node, Action<ConfigNodePath> onSecretRevealed)
    {
        _node = node ?? throw new ArgumentNullException(nameof(node));
        _onSecretRevealed = onSecretRevealed ?? throw new ArgumentNullException(nameof(onSecretRevealed));
        Sensitivity = PanConfigSensitivitySchema.Classify(node);
        // Secret nodes start masked; all other nodes start unmasked, which keeps CanReveal false
        // for them.
        IsSecretMasked = IsSecret;
    }

    public ConfigNodePath Path => _node.Path;
    public ConfigNodeSensitivity Sensitivity { get; }
    public bool IsSecret => Sensitivity == ConfigNodeSensitivity.Secret;
    /// <summary>
    /// A keyed entry shows its key in brackets; for example, name "rule" with key "a" gives "rule
    /// [a]".
    /// </summary>
    public string Label => _node.EntryKey is null ? _node.Name : _node.Name + " [" + _node.EntryKey + "]";
    public bool HasValue => _node.Value is not null;
    public bool HasChildren => _node.Children.Count > 0;

    public string? DisplayValue
    {
        get
        {
            if (_node.Value is null)
            {
                return null;
            }

            // A null value stays null even for a secret, so the mask appears only when there is
            // something to hide.
            return IsSecret && IsSecretMasked ? SecretMask : _node.Value;
        }
    }

    [NotifyPropertyChangedFor(nameof(DisplayValue))]
    [NotifyPropertyChangedFor(nameof(CanReveal))]
    [ObservableProperty]
    private bool _isSecretMasked;

    public bool CanReveal => IsSecret && IsSecretMasked;

    /// <summary>
    /// Built on first read and then cached, so collapsed subtrees cost nothing until they are
    /// opened.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ConfigTreeNodeViewModel> Children =>
        _children ?? (_children = BuildChildren());

    /// <summary>
    /// Lets callers check whether the children exist without reading Children, which would build
    /// them.
    /// </summary>
    public bool HasMaterializedChildren => _children is not null;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSearchMatch;

    [ObservableProperty]
    private bool _isHighlighted;

    [RelayCommand(CanExecute = nameof(CanReveal))]
    private void RevealSecret()
    {
        // Repeats the CanReveal check, so a call that bypasses the command does nothing on a
        // non-secret or already-revealed node.
        if (!IsSecret || !IsSecretMasked)
        {
            return;
        }

        // Unmasking comes before the callback, so the handler runs after the value is already
        // visible.
        IsSecretMasked = false;
        _onSecretRevealed(_node.Path);
    }

    private System.Collections.ObjectModel.ObservableCollection<ConfigTreeNodeViewModel> BuildChildren()
    {
        var children = new System.Collections.ObjectModel.ObservableCollection<ConfigTreeNodeViewModel>();
        foreach (var child in _node.Children)
        {
            // Every descendant gets the same callback, so a reveal anywhere in the subtree reaches
            // one handler.
            children.Add(new ConfigTreeNodeViewModel(child, _onSecretRevealed));
        }

        return children;
    }
}

public sealed class ConfigSourceRow
{
    public ConfigSourceRow(ConfigSource source, string? distinctLabel = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        SourceId = source.Id;
        SourceName = source.DisplayName;
        // A null, empty or whitespace label falls back to the source's own display name.
        DisplayName = string.IsNullOrWhiteSpace(distinctLabel) ? source.DisplayName : distinctLabel;
        FilePath = source.FilePath;
        ProvenanceLabel = source.ProvenanceLabel;
        NodeCount = source.NodeCount;
        EstimatedMemoryBytes = source.EstimatedMemoryBytes;
    }

    public Guid SourceId { get; }
    public string DisplayName { get; }
    public string SourceName { get; }
    public string FilePath { get; }
    public string ProvenanceLabel { get; }
    public int NodeCount { get; }
    public long EstimatedMemoryBytes { get; }
    /// <summary>
    /// Invariant formatting with a singular form: 1 gives "1 node" and 1234 gives "1,234 nodes".
    /// </summary>
    public string NodeCountLabel =>
        string.Create(CultureInfo.InvariantCulture, $"{NodeCount:N0} node{(NodeCount == 1 ? string.Empty : "s")}");
}
