/*
 * Registers the export pipeline on a DI container, each service as a singleton: privacy detectors,
 * a chart renderer, exporters, the masker, the template loader, the export service and the
 * diagnostics bundle builder. Several classes share the IDetector and IExporter interfaces, so a
 * consumer that resolves an IEnumerable of either gets them in the order they are added here.
 */
using Garneno.Export.Diagnostics;
using Garneno.Privacy;
using Garneno.Privacy.Detectors;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.Export;

/// <summary>
/// DI registrations for the export pipeline.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so calls can be chained; calling it twice adds every
    /// registration again.
    /// </summary>
    public static IServiceCollection AddGarnenoExport(this IServiceCollection services)
    {
        // Privacy detectors, registered as singletons in pass order
        // (IPv4 → IPv6 → FQDN → Hostname → Email → Phone → SSN → CreditCard → DoB → MedicalId).
        services.AddSingleton<IDetector, Ipv4Detector>();
        services.AddSingleton<IDetector, Ipv6Detector>();
        services.AddSingleton<IDetector, FqdnDetector>();
        services.AddSingleton<IDetector, HostnameDetector>();
        services.AddSingleton<IDetector, EmailDetector>();
        services.AddSingleton<IDetector, PhoneDetector>();
        services.AddSingleton<IDetector, SsnDetector>();
        services.AddSingleton<IDetector, CreditCardDetector>();
        services.AddSingleton<IDetector, DateOfBirthDetector>();
        services.AddSingleton<IDetector, MedicalIdDetector>();

        // Rendering pipeline.
        services.AddSingleton<IChartRenderer, SkiaSharpChartRenderer>();

        // Pipeline.
        services.AddSingleton<IExporter, MarkdownExporter>();
        services.AddSingleton<IExporter, HtmlExporter>();
        services.AddSingleton<IExporter, DocxExporter>();
        services.AddSingleton<IExporter, CsvExporter>();
        services.AddSingleton<IExporter, GarnenoBundleExporter>();

        services.AddSingleton<IReportMasker, ReportMasker>();
        // As a singleton, the loader builds its template list once, on the first LoadAll or
        // TryGet, so UserTemplateDirectory must be set before either call.
        services.AddSingleton<IReportTemplateLoader, ReportTemplateLoader>();
        services.AddSingleton<IExportService, ExportService>();

        // Registered under its own class, not an interface, so consumers must request
        // DiagnosticsBundleBuilder directly.
        services.AddSingleton<DiagnosticsBundleBuilder>();

        return services;
    }
}
