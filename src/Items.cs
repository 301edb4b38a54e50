using System.Windows.Media;
using Kerosine.Core;
using Kerosine.Services;

namespace Kerosine;

/// <summary>A server row, grouped by its subscription's name (or "Manual").</summary>
public sealed class ProfileItem
{
    public required Profile Profile { get; init; }
    public string Group { get; init; } = "";
    public bool Selected { get; init; }
}

/// <summary>A subscription row with its status texts.</summary>
public sealed class SubscriptionItem
{
    public required Subscription Sub { get; init; }

    public string Meta => Sub.UpdatedAt == 0
        ? Loc.T("sub_never")
        : Loc.F("sub_meta", Sub.ProfileCount, DateTimeOffset.FromUnixTimeMilliseconds(Sub.UpdatedAt).LocalDateTime.ToString("g"));

    public string? Error => Sub.LastError is { } e ? Loc.F("sub_error", e) : null;
}

/// <summary>A split-tunneling rule in the draft list.</summary>
public sealed class RuleItem
{
    public required AppRule Rule { get; init; }
    public ImageSource? Icon { get; init; }
    public string MatchText => Loc.T("match_" + Rule.Match);
}
