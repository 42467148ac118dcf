#pragma warning disable CS0169, CS0414, CS1591, SYSLIB1045
namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.CodeDom.Compiler;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class IsoDateTimeOffsetRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly IsoDateTimeOffsetRegex Instance = new IsoDateTimeOffsetRegex();

        /// <summary>Initializes the instance.</summary>
        private IsoDateTimeOffsetRegex()
            : base("^(?<date>\\d{4}-\\d{2}-\\d{2})[ T](?<time>\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?)(?<offh>[+-]\\d{2})(?<offm>\\d{2})$",
                   RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
                   TimeSpan.FromMilliseconds(1000))
        {
        }
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class ApacheErrorLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^\\[\\w{3} (?<mon>[A-Za-z]{3}) +(?<day>\\d{1,2}) (?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2})(?:\\.\\d+)? (?<year>\\d{4})\\] \\[(?:[^:\\]]+:)?(?<level>debug|info|notice|warn|error|crit|alert|emerg)\\] (?<msg>.+)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CiscoSyslogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?:\\d+: )?[*]?(?:(?<mon>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) +(?<day>\\d{1,2})(?: (?<year>\\d{4}))? (?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2})(?:\\.\\d+)?: )?%(?<fac>[A-Z0-9_]+)-(?<sev>[0-7])-(?<mne>[A-Z0-9_]+):(?<msg>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CiscoYearPrefixedSyslogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<year>\\d{4}) (?<mon>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) +(?<day>\\d{1,2}) (?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2})(?:\\.\\d+)? \\S+ %(?<fac>[A-Z0-9_]+)-(?<sev>[0-7])-(?<mne>[A-Z0-9_]+):(?<msg>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CiscoFacilityMessageRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^%(?<fac>[A-Z0-9_]+)-(?<sev>[0-7])-(?<mne>[A-Z0-9_]+):(?<msg>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CiseSyslogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?:<\\d{1,3}>)?(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) {1,2}\\d{1,2} \\d{2}:\\d{2}:\\d{2} (?<node>\\S+) (?<cat>CISE_[A-Za-z_]+) (?<id>\\d{6,15}) (?<total>\\d{1,4}) (?<seg>\\d{1,4})(?: (?<payload>.*))?$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SerialCodeLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<ts>\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}(?:\\.\\d{1,9})?(?: [+-]\\d{2}:\\d{2})?) (?<serial>\\d{1,15}) (?<code>\\d{1,6}) (?<sev>[A-Za-z]{3,12}) (?<rest>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LeadingTimestampRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<ts>\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}(?:\\.\\d{1,9})?(?: [+-]\\d{2}:\\d{2})?)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class KernelUptimeLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?:<(?<level>\\d)>)?\\[\\s*(?<ts>\\d+\\.\\d+)\\] (?<msg>.+)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CtimeBracketLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?:<(?<level>\\d)>)?\\[(?<dow>\\w{3}) (?<mon>\\w{3}) +(?<day>\\d{1,2}) (?<time>\\d{2}:\\d{2}:\\d{2}) (?<year>\\d{4})\\] (?<msg>.+)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SshAcceptedRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^Accepted (?<method>\\S+) for (?<user>\\S+) from (?<ip>\\S+) port \\d+", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SshFailedRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^Failed (?<method>\\S+) for (?:invalid user \\S+ from |(?<user>\\S+) from )(?<ip>\\S+) port \\d+", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SshDisconnectedRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^Disconnected from (?:user (?<user>\\S+) )?(?<ip>\\S+) port \\d+", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SudoCommandRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<user>\\S+)\\s*:\\s*TTY=\\S+\\s*;\\s*PWD=\\S+\\s*;\\s*USER=(?<runas>\\S+)\\s*;\\s*COMMAND=(?<command>.+)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class OutOfMemoryKillRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("Out of memory: Kill process (?<pid>\\d+) \\((?<process>[^)]+)\\)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class KernelModuleRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("Module (?<module>\\S+) (?<action>loaded|unloaded)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SystemdUnitStateRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("(?<state>Started|Stopped|Starting|Stopping|Failed to start|Reloading) (?<unit>\\S+\\.service)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LogindSessionRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("(?<action>New|Removed) session (?<session>\\S+) of user (?<user>\\S+)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class CronCommandRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^\\((?<user>[^)]+)\\) CMD \\((?<command>.+)\\)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class NewnslogFileNameRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^newnslog.*\\.ppe\\.\\d+$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class GmtDateRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("(?<date>\\d{2}/\\d{2}/\\d{4}:\\d{2}:\\d{2}:\\d{2}) GMT", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class PpeIdRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("\\b\\d+-PPE-\\d+\\b", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class AngleFacilityLevelRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("<(?<fac>[A-Za-z][A-Za-z0-9]*)\\.(?<lvl>[A-Za-z]+)>", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class PriorityPrefixRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^<(?<pri>\\d{1,3})>", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class NetScalerPpeMessageRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("(?:(?<nsip>\\d{1,3}(?:\\.\\d{1,3}){3})\\s+)?(?<date>\\d{2}/\\d{2}/\\d{4}:\\d{2}:\\d{2}:\\d{2}) GMT\\s+(?<host>\\S+)\\s+(?<ppe>\\d+-PPE-\\d+)\\s+:\\s+(?<partition>\\S+)\\s+(?<feature>\\S+)\\s+(?<class>\\S+)\\s+(?<msgid>\\d+)\\s+\\d+\\s+:\\s*(?<msg>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class NetScalerPerformanceRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("NetScaler (?:V(?<ver>\\d{1,3}) )?Performance Data", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class NginxErrorLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<year>\\d{4})/(?<mon>\\d{2})/(?<day>\\d{2}) (?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2}) \\[(?<level>debug|info|notice|warn|error|crit|alert|emerg)\\] (?<msg>.+)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class ProcessThreadLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^\\(P(?<pid>\\d+)\\|T(?<tid>\\d+)\\) (?<ts>\\d{2}/\\d{2}/\\d{2} \\d{2}:\\d{2}:\\d{2}:\\d{3}) (?<sev>Debug|Info|Warning|Error|Fatal)\\(\\d+\\):", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SslVpnTaskLogFileRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^sslvpn-task\\.log(?:\\.\\d+)?(?:\\.(?:gz|bz2|zst))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class IsoTimestampAnywhereRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("\\d{4}-\\d{2}-\\d{2}[T ]\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:?\\d{2})?", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class DateTimeSpaceRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("\\d{4}-\\d{2}-\\d{2}\\s+\\d{2}:\\d{2}:\\d{2}", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LogLevelWordRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("\\b(?:TRACE|DEBUG|DBG|INFO|INFORMATION|INF|WARN|WARNING|WRN|ERROR|ERR|FAIL|FAILED|CRITICAL|CRIT|FATAL)\\b", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SyslogPriorityHeaderRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^<(?<pri>\\d{1,3})>", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class IsoTimestampStartRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:?\\d{2})", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class ClassicSyslogTimestampRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<mon>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\\s+(?<day>\\d{1,2})\\s+(?<h>\\d{2}):(?<m>\\d{2}):(?<s>\\d{2})", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SyslogHeaderRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<host>\\S+)\\s+(?<tag>[A-Za-z][A-Za-z0-9_/.\\-]*)(?:\\[(?<pid>\\d+)\\])?(?::\\s*|\\s+)", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LogLevelKeywordRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("\\b(TRACE|DEBUG|DBG|INFO|INFORMATION|INF|WARN|WARNING|WRN|ERROR|ERR|FAIL|FAILED|CRITICAL|CRIT|FATAL|EMERG|ALERT)\\b", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class BracketDottedDateLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^\\[(?<day>\\d{2})\\.(?<mon>\\d{2})\\.(?<year>\\d{4}) (?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2})\\](?:\\s*<\\d+>)?\\s+(?<sev>Info|Warning|Error|Failed|Success|Debug)(?:\\s+\\[(?<comp>[^\\]]+)\\])?\\s+(?<msg>.*)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class ApacheCombinedLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<host>\\S+)(?: -> \\S+)? \\S+ (?<user>\\S+) \\[(?<day>\\d{2})/(?<mon>[A-Za-z]{3})/(?<year>\\d{4}):(?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2}) (?<tz>[+-]\\d{4})\\] (?:\\[\\d+\\] )?\"(?:(?<method>[A-Z]+) (?<path>\\S+)[^\"]*|(?<rawreq>(?:[^\"\\\\]|\\\\.)*))\" (?<status>\\d{3}) (?<bytes>\\S+)(?:\\s.*)?$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class IisAccessLogRegex : Regex
    {
        // Cached, thread-safe singleton instance
        internal static readonly Regex Instance = new Regex("^(?<status>\\d{3}) \\[(?<day>\\d{2})/(?<mon>[A-Za-z]{3})/(?<year>\\d{4}):(?<h>\\d{2}):(?<min>\\d{2}):(?<s>\\d{2}) (?<tz>[+-]\\d{4})\\] (?<dur>\\d+) (?<bytes>\\S+) (?<path>\\S+) \"(?<ua>.*)\"$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }
}
