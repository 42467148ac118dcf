namespace Garneno.Config;

/// <summary>One XML attribute of a <see cref="ConfigNode"/>, in document order.</summary>
public readonly record struct ConfigAttributePair(string Name, string Value);
