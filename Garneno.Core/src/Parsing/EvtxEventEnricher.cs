using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Garneno.Core.Parsing;
    
    /// <summary>
    /// Builds a concise, indexable plain-text line from an EVTX event's <c>EventData</c> <c>Name=Value</c>
    /// pairs for the high-signal event IDs in the security/network-failure set. Pure string/XML
    /// manipulation — no platform dependency. Returns <c>null</c> for non-enriched event IDs.
    /// </summary>
    public static class EvtxEventEnricher
    {
        // The `http://schemas.microsoft.com/win/2004/08/events/event` namespace qualifies every
        // child element of an EVTX `<Event>` document.
        private static readonly XNamespace EventNs = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>
        /// The maximum number of characters of an <c>EventID 4104</c> script block's
        /// <c>ScriptBlockText</c> inlined into the enriched line, so the enriched line stays small.
        /// </summary>
        internal const int MaxScriptBlockPreviewChars = 512;

        /// <summary>
        /// Builds an enriched line text, or <c>null</c> if the event ID is not in the enrichment set.
        /// </summary>
        /// <param name="providerName">The event's provider name (from <c>&lt;System&gt;/&lt;Provider @Name&gt;</c>).</param>
        /// <param name="eventId">The event ID.</param>
        /// <param name="namedData">The parsed <c>Name=Value</c> pairs from <c>EventData</c>.</param>
        public static string? Enrich(string? providerName, int eventId, IReadOnlyDictionary<string, string> namedData)
        {
            // A null provider or dictionary yields null, the same as an unenriched event, instead
            // of throwing.
            if (string.IsNullOrEmpty(providerName) || namedData is null)
            {
                return null;
            }

            // Matching is on the exact provider string, case-sensitive; the event ID is only
            // checked inside each provider's enricher.
            return providerName switch
            {
                "Microsoft-Windows-WLAN-AutoConfig" => EnrichWlan(eventId, namedData),
                "Microsoft-Windows-Wired-AutoConfig" => EnrichWiredAutoConfig(eventId, namedData),
                "Microsoft-Windows-AppLocker" => EnrichAppLocker(eventId, namedData),
                "Microsoft-Windows-PowerShell" => EnrichPowerShell(eventId, namedData),
                "Microsoft-Windows-Security-Auditing" => EnrichNps(eventId, namedData),
                _ => null,
            };
        }

        /// <summary>
        /// Parses the <c>EventData</c><c>Name="..."</c> pairs out of an event's <c>&lt;Event&gt;</c> XML.
        /// Tolerates a null/empty input (returns an empty dictionary) so a malformed XML view degrades to
        /// the generic rendering rather than throwing.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ParseNamedData(string? eventXml)
        {
            if (string.IsNullOrEmpty(eventXml))
            {
                // Every dictionary here uses ordinal comparison, so field lookups are
                // case-sensitive against the Name attributes.
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            try
            {
                var doc = XDocument.Parse(eventXml);
                // Element lookups need the event namespace; an unqualified "EventData" name would
                // never match.
                var eventData = doc.Root?.Element(EventNs + "EventData");
                if (eventData is null)
                {
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                }

                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var child in eventData.Elements(EventNs + "Data"))
                {
                    // Unnamed Data elements are skipped, so positional-only EventData yields an
                    // empty dictionary.
                    var name = child.Attribute("Name")?.Value;
                    // A repeated Name keeps the last value.
                    if (!string.IsNullOrEmpty(name))
                    {
                        // IsEmpty distinguishes <Data Name="X"/> (guaranteed empty) from <Data Name="X"></Data>.
                        result[name] = child.IsEmpty ? null! : child.Value;
                    }
                }

                return result;
            }
            catch (XmlException)
            {
                // Only XmlException is caught; malformed XML gives an empty dictionary, so Enrich
                // still returns a prefix-only line for a known event.
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        // ---------------------------------------------------------------------------
        // Provider-specific enrichers
        // ---------------------------------------------------------------------------

        private static string? EnrichWlan(int eventId, IReadOnlyDictionary<string, string> d) => eventId switch
        {
            8001 => BuildWlan8001(d),
            8003 => BuildWlan8003(d),
            8011 => BuildWlan8011(d),
            _ => null,
        };

        /// <summary>
        /// Each field is appended only when present and non-empty, so a missing field leaves no
        /// "Name=" fragment; with none present the result is just the prefix.
        /// </summary>
        private static string BuildWlan8001(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("WLAN Connected:");
            AppendField(sb, "SSID", d);
            AppendField(sb, "ProfileName", d);
            AppendField(sb, "AuthAlgorithm", d);
            AppendField(sb, "UnicastCipher", d);
            AppendField(sb, "BSSType", d);
            AppendField(sb, "ConnectionMode", d);
            return sb.ToString();
        }

        private static string BuildWlan8003(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("WLAN Disconnected:");
            AppendField(sb, "SSID", d);
            AppendField(sb, "ProfileName", d);
            // `DisconnectReason` carries the raw reason token.
            AppendField(sb, "DisconnectReason", d);
            return sb.ToString();
        }

        private static string BuildWlan8011(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("WLAN Auth Failed:");
            AppendField(sb, "SSID", d);
            AppendField(sb, "Reason", d);
            return sb.ToString();
        }

        private static string? EnrichWiredAutoConfig(int eventId, IReadOnlyDictionary<string, string> d) => eventId switch
        {
            15500 => BuildWired15500(d),
            15513 => BuildWired15513(d),
            _ => null,
        };

        private static string BuildWired15500(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("802.1x Auth Started:");
            AppendField(sb, "InterfaceName", d);
            AppendField(sb, "IdentityName", d);
            return sb.ToString();
        }

        /// <summary>
        /// Same fields as 15500; only the prefix tells the two events apart.
        /// </summary>
        private static string BuildWired15513(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("802.1x Auth Succeeded:");
            AppendField(sb, "InterfaceName", d);
            AppendField(sb, "IdentityName", d);
            return sb.ToString();
        }

        private static string? EnrichAppLocker(int eventId, IReadOnlyDictionary<string, string> d) => eventId switch
        {
            8004 => BuildAppLocker8004(d),
            8007 => BuildAppLocker8007(d),
            8022 => BuildAppLocker8022(d),
            _ => null,
        };

        private static string BuildAppLocker8004(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("AppLocker Blocked:");
            AppendField(sb, "TargetFilePath", d);
            AppendField(sb, "TargetUser", d);
            AppendField(sb, "PolicyName", d);
            AppendField(sb, "RuleId", d);
            AppendField(sb, "Publisher", d);
            return sb.ToString();
        }

        private static string BuildAppLocker8007(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("AppLocker Script Blocked:");
            AppendField(sb, "TargetFilePath", d);
            AppendField(sb, "TargetUser", d);
            AppendField(sb, "PolicyName", d);
            return sb.ToString();
        }

        private static string BuildAppLocker8022(IReadOnlyDictionary<string, string> d)
        {
            // Packaged-app launch blocked. No rule ID / publisher on this event type.
            var sb = new StringBuilder("AppLocker Packaged App Blocked:");
            // This event identifies the app by package family rather than file path.
            AppendField(sb, "PackageFamilyName", d);
            AppendField(sb, "TargetUser", d);
            AppendField(sb, "PolicyName", d);
            return sb.ToString();
        }

        // EventID 4104 ScriptBlockText is the PowerShell script block content, potentially very large.
        // We enrich with the identifying metadata plus a bounded text preview (`MaxScriptBlockPreviewChars`).
        private static string? EnrichPowerShell(int eventId, IReadOnlyDictionary<string, string> d) => eventId switch
        {
            4104 => BuildPowerShell4104(d),
            _ => null,
        };

        private static string BuildPowerShell4104(IReadOnlyDictionary<string, string> d)
        {
            var sb = new StringBuilder("PowerShell ScriptBlock:");
            AppendField(sb, "Path", d);
            AppendField(sb, "ScriptBlockId", d);
            var messageNumber = Get(d, "MessageNumber");
            var messageTotal = Get(d, "MessageTotal");
            // The part counter appears only when both values exist, e.g. " [2/5]" for the second
            // of five script block parts.
            if (!string.IsNullOrEmpty(messageNumber) && !string.IsNullOrEmpty(messageTotal))
            {
                sb.Append(CultureInfo.InvariantCulture, $" [{messageNumber}/{messageTotal}]");
            }

            var scriptText = Get(d, "ScriptBlockText");
            // The script text comes last and unescaped, so its spaces and "=" signs cannot be
            // mistaken for the fields before it.
            if (!string.IsNullOrEmpty(scriptText))
            {
                // Text of exactly 512 characters is kept whole; longer text is cut and the
                // ellipsis marks the clip.
                var preview = scriptText.Length <= MaxScriptBlockPreviewChars
                    ? scriptText
                    : // Cut at a tokenizer-safe boundary and append a marker so the clip is visible.
                      scriptText[..Garneno.Core.Investigation.TokenizerSafeCut.FindCutWithinNames(scriptText, MaxScriptBlockPreviewChars)] + "…";
                sb.Append(" ScriptBlockText=").Append(preview);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds an EventID-6272/6273 line, or the specific reason line for the other network-policy
        /// events in the set. <paramref name="includeReason"/> controls whether the reason-code/reason
        /// fields are emitted.
        /// </summary>
        private static string BuildNpsAccess(IReadOnlyDictionary<string, string> d, string prefix, bool includeReason)
        {
            // Field order is fixed, so lines for the same event ID always list fields in the same
            // order.
            var sb = new StringBuilder(prefix);
            AppendField(sb, "SubjectUserName", d);
            AppendField(sb, "SubjectDomainName", d);
            AppendField(sb, "FullyQualifiedSubjectUserName", d);
            AppendField(sb, "CalledStationID", d);
            AppendField(sb, "CallingStationID", d);
            AppendField(sb, "NASIPv4Address", d);
            AppendField(sb, "NASIdentifier", d);
            AppendField(sb, "ClientName", d);
            AppendField(sb, "ClientIPAddress", d);
            AppendField(sb, "ProxyPolicyName", d);
            AppendField(sb, "NetworkPolicyName", d);
            AppendField(sb, "AuthenticationType", d);
            AppendField(sb, "EAPType", d);
            // Reason fields are emitted only for the denied and discarded events 6273 to 6275.
            if (includeReason)
            {
                AppendField(sb, "ReasonCode", d);
                AppendField(sb, "Reason", d);
            }

            return sb.ToString();
        }

        /// <summary>Builds an EventID-6279/6280 line using account-management subject fields.</summary>
        private static string BuildNpsAccount(IReadOnlyDictionary<string, string> d, string prefix)
        {
            var sb = new StringBuilder(prefix);
            AppendField(sb, "SubjectUserName", d);
            AppendField(sb, "SubjectDomainName", d);
            AppendField(sb, "FullyQualifiedSubjectUserName", d);
            // Account events carry only the subject and calling-station fields, not the client or
            // policy fields.
            AppendField(sb, "CallingStationID", d);
            return sb.ToString();
        }

        /// <summary>
        /// The Security-Auditing provider also logs many non-NPS IDs; anything outside 6272 to 6280
        /// returns null.
        /// </summary>
        private static string? EnrichNps(int eventId, IReadOnlyDictionary<string, string> d) => eventId switch
        {
            6272 => BuildNpsAccess(d, "NPS Access Granted:", includeReason: false),
            6273 => BuildNpsAccess(d, "NPS Access Denied:", includeReason: true),
            6274 => BuildNpsAccess(d, "NPS Request Discarded:", includeReason: true),
            6275 => BuildNpsAccess(d, "NPS Accounting Request Discarded:", includeReason: true),
            6276 => BuildNpsAccess(d, "NPS Access Quarantined:", includeReason: false),
            6277 => BuildNpsAccess(d, "NPS Access Granted (Probation):", includeReason: false),
            6278 => BuildNpsAccess(d, "NPS Access Granted (Full):", includeReason: false),
            6279 => BuildNpsAccount(d, "NPS Account Locked Out:"),
            6280 => BuildNpsAccount(d, "NPS Account Unlocked:"),
            _ => null,
        };

        private static void AppendField(StringBuilder sb, string fieldName, IReadOnlyDictionary<string, string> d)
        {
            var value = Get(d, fieldName);
            if (!string.IsNullOrEmpty(value))
            {
                // Values are inserted verbatim, so a value holding spaces or "=" cannot be told
                // apart from the next field.
                sb.Append(CultureInfo.InvariantCulture, $" {fieldName}={value}");
            }
        }

        private static string? Get(IReadOnlyDictionary<string, string> d, string key)
            => d.TryGetValue(key, out var value) ? value : null;
    }
