using System.Text.Json;

namespace Deck;

/// <summary>
/// A Claude cloud session from the account listing. The Url is excluded from
/// JSON serialization.
/// </summary>
sealed record CloudSession(
    string Id,
    string? Name,
    string? Status,
    DateTimeOffset? UpdatedAt,
    [property: System.Text.Json.Serialization.JsonIgnore] Uri? Url);

/// <summary>
/// One page of a cloud listing: the sessions plus the cursor of a further
/// page, if any.
/// </summary>
sealed record CloudPage(IReadOnlyList<CloudSession> Sessions, string? NextCursor);
