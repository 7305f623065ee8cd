namespace AlnoTro.People.Push;

/// <summary>
///     Where a gathered kit stands against the master database. Produced by
///     <c>KitPushStatusReader.ReadAsync</c>.
/// </summary>
public enum KitPushState
{
    /// <summary>
    ///     Neither in the push log nor among the master database's kit profiles (always the
    ///     case when no master database is supplied).
    /// </summary>
    Missing,

    /// <summary>Among the master database's kit profiles, but never pushed through the push log.</summary>
    NotPushed,

    /// <summary>Pushed, but the gather payload has changed since.</summary>
    Stale,

    /// <summary>Pushed and the gather payload still matches what was pushed.</summary>
    Current
}

/// <summary>
///     One gathered kit and where it stands against the master database.
/// </summary>
public sealed record KitPushStatus(
    string Vendor,
    string KitKey,
    string OwnerName,
    KitPushState State,

    /// <summary>When the import writer recorded the last push; null when <see cref="State"/> is Missing or NotPushed.</summary>
    string? PushedAt);
