using System.Collections.Immutable;
using Garneno.Config;

namespace Garneno.Agent.Tools;

/// <summary>One labelled configuration source the chat tools query.</summary>
public sealed record ConfigChatSource(string Label, PanConfigDocument Document);
