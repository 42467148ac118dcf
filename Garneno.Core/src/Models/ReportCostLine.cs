/*
 * Pairs one model name with its estimated US-dollar cost.
 */
using Garneno.Core.Models;
using NodaTime;
using System.Collections.Immutable;
namespace Garneno.Core.Models;

public sealed record ReportCostLine(string Model, decimal EstimatedUsd);
