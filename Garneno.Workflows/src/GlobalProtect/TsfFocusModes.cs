namespace Garneno.Workflows.GlobalProtect;

/// <summary>
/// All predefined TSF focus modes.
/// </summary>
public static class TsfFocusModes
{
    // ── GlobalProtect / VPN Client ───────────────────────────────────────────

    public static readonly TsfFocusMode VpnGlobalProtect = new(
        "gp-vpn",
        "VPN / GlobalProtect",
        "🔒",
        "Tunnel lifecycle, authentication, HIP checks, and GP service events.",
        ["**/globalprotect.log", "**/show_log_globalprotect.txt", "**/gpsvc.log", "**/gp_broker.log", "**/rasmgr.log", "**/authd.log", "**/iked.log", "**/iked-ng.log", "**/tunnel.log", "**/userid.log", "**/system.log", "**/show_log_system.txt"],
        [
            new FilterPreset("gp-auth-failures", "Auth failures", @"(?i)(auth(entication)?\s+(fail|error|reject)|login fail|bad credential|invalid\s+(user|password|cert))"),
            new FilterPreset("gp-tunnel-events", "Tunnel events", @"(?i)(tunnel|ipsec|ikev?2?|sa\s+(established|deleted|expired|rekeyed)|dtls)"),
            new FilterPreset("gp-hip-check", "HIP check", @"(?i)(hip\s+(check|report|match|fail)|host information|endpoint compliance)"),
            new FilterPreset("gp-cert-errors", "Certificate errors", @"(?i)(cert(ificate)?\s+(error|fail|invalid|expired|revoked)|ssl\s+(handshake|error|fail)|tls)"),
            new FilterPreset("gp-errors-only", "All errors", @"(?i)(error|fail|critical|panic|fatal|abort)")
        ],
        "globalprotect-first-pass.md");

    // ── Traffic / Firewall ───────────────────────────────────────────────────

    public static readonly TsfFocusMode TrafficFlow = new(
        "traffic-flow",
        "Traffic flow",
        "🚦",
        "Session teardowns, denied flows, NAT events, and latency anomalies.",
        ["**/traffic.log", "**/url.log", "**/threat.log", "**/system.log", "**/show_log_system.txt"],
        [
            new FilterPreset("tf-denied", "Denied flows", @"(?i)(deny|denied|block(ed)?|drop(ped)?|reset|refuse)"),
            new FilterPreset("tf-teardowns", "Session teardowns", @"(?i)(teardown|session.{0,20}(end|close|timeout|aged)|\brst\b|\bfin\b)"),
            new FilterPreset("tf-nat", "NAT events", @"(?i)\b(nat(\s|-)?(translation|pool|overload)?|port\s+address\s+translation|pat)\b"),
            new FilterPreset("tf-latency", "Latency / throughput", @"(?i)(latency|throughput|bandwidth|slow|high\s+utilization|congestion)")
        ],
        null);

    // ── Threat Prevention ────────────────────────────────────────────────────

    public static readonly TsfFocusMode ThreatEvents = new(
        "threat-events",
        "Threat events",
        "⚠",
        "IOC matches, C2 callbacks, WildFire submissions, and malware detections.",
        ["**/threat.log", "**/url.log", "**/wildfire.log", "**/system.log", "**/show_log_system.txt"],
        [
            new FilterPreset("th-critical", "Critical threats", @"(?i)(critical|high)\s+(severity|threat|alert)"),
            new FilterPreset("th-c2-malware", "C2 / malware", @"(?i)(c2|command.{0,5}control|malware|ransomware|botnet|trojan|backdoor|beacon)"),
            new FilterPreset("th-wildfire", "WildFire", @"(?i)(wildfire|file\s+(verdict|analysis|submit)|malicious\s+file)"),
            new FilterPreset("th-ioc", "IOC matches", @"(?i)(indicator|ioc|signature\s+(match|hit|detect)|pattern\s+match)")
        ],
        null);

    // ── Configuration / Management Plane ─────────────────────────────────────

    public static readonly TsfFocusMode ConfigurationChanges = new(
        "config-changes",
        "Configuration changes",
        "📝",
        "Configuration commit audit trail, change history, and rollbacks.",
        ["**/config.log", "**/ts_agent.log", "**/configd.log"],
        [
            new FilterPreset("cfg-commits", "Commit events", @"(?i)(commit|push.{0,20}config|config\s+(applied|saved|loaded|pushed))"),
            new FilterPreset("cfg-changes", "Policy changes", @"(?i)(add(ed)?|modif(y|ied)|delet(e|ed)|enabl|disabl).{0,60}(rule|policy|object|address|zone)"),
            new FilterPreset("cfg-rollback", "Rollbacks", @"(?i)(rollback|revert|restore.{0,20}config|config.{0,20}(restore|revert))"),
            new FilterPreset("cfg-admin", "Admin activity", @"(?i)(login|logout|admin|superuser|privilege|session.{0,20}(start|end))")
        ],
        null);

    // ── Performance / System Health ──────────────────────────────────────────

    public static readonly TsfFocusMode Performance = new(
        "performance",
        "Performance",
        "⚡",
        "CPU/memory exhaustion, dropped packets, and throughput bottlenecks.",
        ["**/system.log", "**/show_log_system.txt", "**/mp-mgmt.log", "**/cpu-stats.txt"],
        [
            new FilterPreset("perf-cpu-mem", "CPU / memory", @"(?i)(cpu|memory|mem\s+usage|oom|out.{0,5}memory|high\s+(cpu|load)|resource.{0,20}(exhaust|limit))"),
            new FilterPreset("perf-drops", "Dropped packets", @"(?i)(drop(ped)?\s+(packet|flow)|packet\s+loss|buffer\s+(full|overflow|exhaust))"),
            new FilterPreset("perf-interface", "Interface errors", @"(?i)(interface.{0,30}(error|down|flap|reset)|link\s+(down|up)|duplex|crc\s+error)"),
            new FilterPreset("perf-ha", "HA events", @"(?i)(ha\s+(failover|sync|split.?brain|peer|state)|active.{0,5}passive|cluster)")
        ],
        null);

    // ── User-ID / Authentication ──

    public static readonly TsfFocusMode UserIdAuthentication = new(
        "userid-auth",
        "User-ID / Authentication",
        "🌐",
        "User-ID mapping failures, LDAP/RADIUS integration, and directory sync.",
        ["**/authd.log", "**/userid.log", "**/globalprotect.log", "**/show_log_globalprotect.txt", "**/gp_broker.log"],
        [
            new FilterPreset("uid-mapping", "Mapping failures", @"(?i)(user.{0,10}(map|id|identifier).{0,20}(fail|error|miss|not\s+found)|no\s+matching\s+user)"),
            new FilterPreset("uid-ldap", "LDAP / directory", @"(?i)(ldap|active.?directory|ad\s+(query|connect|sync)|directory\s+(error|timeout|fail))"),
            new FilterPreset("uid-radius", "RADIUS / MFA", @"(?i)(radius|mfa|multi.?factor|otp|one.?time.?pass|saml|kerberos)"),
            new FilterPreset("uid-auth-errors", "Auth errors", @"(?i)(auth(entication)?.{0,20}(fail|error|reject|timeout)|invalid\s+(credential|token|session))")
        ],
        null);

    // ── Custom (no preset — user-driven) ────────────────────────────────────

    public static readonly TsfFocusMode Custom = new(
        "custom",
        "Custom",
        "⚙",
        "Select sources manually and use the standard analysis prompt.",
        [],
        [],
        null);

    /// <summary>
    /// All predefined focus modes, in display order.
    /// </summary>
    public static readonly IReadOnlyList<TsfFocusMode> All =
        [VpnGlobalProtect, TrafficFlow, ThreatEvents, ConfigurationChanges, Performance, UserIdAuthentication, Custom];
}
