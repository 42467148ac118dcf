using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Privacy;

namespace Garneno.App.ViewModels;

/// <summary>
/// Pre-share review row: one <see cref="TokenType"/> bucket, how many
/// raw tokens masking would substitute in it, and whether to apply
/// masking for that bucket. The only mutable field is
/// <see cref="WillMask"/>.
/// </summary>
public sealed partial class MaskingRowItem : ObservableObject
{
    /// <summary>
    /// Labels for the review rows. A TokenType missing from this map still gets a row, labelled by
    /// its enum name through the constructor's fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<TokenType, string> TypeLabels =
        new Dictionary<TokenType, string>
        {
            [TokenType.Ipv4] = "IP addresses (v4)",
            [TokenType.Ipv6] = "IP addresses (v6)",
            [TokenType.Fqdn] = "Domain names (FQDN)",
            [TokenType.Hostname] = "Hostnames",
            [TokenType.Email] = "Email addresses",
            [TokenType.Phone] = "Phone numbers",
            [TokenType.Ssn] = "Social security numbers",
            [TokenType.CreditCard] = "Credit card numbers",
            [TokenType.DateOfBirth] = "Dates of birth",
            [TokenType.PersonalName] = "Personal names",
            [TokenType.MedicalId] = "Medical identifiers",
            [TokenType.Custom] = "Custom patterns"
        };

    public MaskingRowItem(TokenType type, int detectedCount, bool willMask)
    {
        Type = type;
        TypeLabel = TypeLabels.GetValueOrDefault(type, type.ToString());
        DetectedCount = detectedCount;
        // Sets the backing field rather than the property, so no PropertyChanged fires during
        // construction. Only later WillMask changes notify the view.
        _willMask = willMask;
    }

    public TokenType Type { get; }
    public string TypeLabel { get; }
    /// <summary>
    /// Stored as given, with no range check.
    /// </summary>
    public int DetectedCount { get; }

    [ObservableProperty]
    private bool _willMask;
}
