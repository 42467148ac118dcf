/*
 * Loads all report templates, or looks one up by key with a nullable result.
 */
namespace Garneno.Export;

public interface IReportTemplateLoader
{
    IReadOnlyList<ReportTemplate> LoadAll();
    ReportTemplate? TryGet(string key);
}
