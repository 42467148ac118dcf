/*
 * Maps format tokens to parser instances so callers can look up a parser by token. The
 * parameterless constructor registers a fixed built-in set, and the other constructor accepts any
 * sequence. Lookups use ordinal, case-sensitive token comparison.
 */
namespace Garneno.Core.Parsing;

public sealed class ParserRegistry : IParserRegistry
{
    private readonly Dictionary<string, ILogParser> _byFormat;

    public ParserRegistry() : this(new ILogParser[]
    {
        new PlainTextParser(),
        new SyslogParser(),
        new PanwSyslogParser(),
        new EvtxParser(),
        new PanGpsLogParser(),
        new DmesgParser(),
        new CiscoIosParser(),
        new VeeamParser(),
        new WebAccessParser(),
        new NginxErrorParser(),
        new ApacheErrorParser(),
        new KubernetesJsonParser(),
        new PanTsfGpsvcParser(),
        new PanTsfDaemonLogParser(),
        new PcapParser(),
        new PanGpTaskStatParser(),
        new NetScalerTraceParser(),
        new NetScalerSyslogParser(),
        new ProcmonCsvParser(),
        new ProcmonPmlParser(),
        new AutorunsCsvParser(),
        new SigcheckCsvParser(),
        new PsLogListCsvParser(),
        new TcpvconCsvParser(),
        new NpsIasParser(),
        new NpsDtsXmlParser(),
        new CiscoIseSyslogParser(),
        new ClearPassSyslogParser(),
        new ClearPassInsightCsvParser()
    })
    {
    }

    public ParserRegistry(IEnumerable<ILogParser> parsers)
    {
        ArgumentNullException.ThrowIfNull(parsers);

        _byFormat = new Dictionary<string, ILogParser>(StringComparer.Ordinal);
        foreach (var parser in parsers)
        {
            // Assigning through the indexer means a later parser with the same token replaces the
            // earlier one without an error.
            _byFormat[parser.FormatToken] = parser;
        }
    }

    /// <summary>
    /// The dictionary is filled only in the constructor, so this key view stays fixed afterwards.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredFormats => _byFormat.Keys;

    public ILogParser? GetParser(string formatToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(formatToken);
        // Null or blank tokens throw, while an unregistered token returns null.
        return _byFormat.GetValueOrDefault(formatToken);
    }
}
