namespace Garneno.App.Bench;

/// <summary>One verdict of <see cref="LoadBenchAssertEngine"/>: the assert's name, whether it held, and why.</summary>
internal sealed record LoadBenchAssertResult(string Name, bool Passed, string Detail);
