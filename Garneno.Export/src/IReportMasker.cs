/*
 * Masks report content under a masking policy; MaskingAction has three states.
 */
using Garneno.Privacy;

namespace Garneno.Export;

public interface IReportMasker
{
    string Mask(string content, ReportMaskingPolicy policy);
}

public enum MaskingAction { Inherit, On, Off }
