/*
 * Renders a chart spec into PNG image bytes.
 */
using Garneno.Core.Models;

namespace Garneno.Export;

public interface IChartRenderer
{
    byte[] RenderToPng(ChartSpec spec);
}
