using DNAParse.Gather;
using Gdat.Core;
using Gdat.Data;
using Gdat.Data.Import;

namespace AlnoTro.People.Push;

/// <summary>
///     Classifies every kit found in a gather database against the push log and kit profiles
///     of a master database. A pushed kit is Current when the fingerprint stored with its push
///     (<c>GdatKitPusher.PushFingerprint</c>) still equals the one computed now, Stale otherwise.
/// </summary>
public static class KitPushStatusReader
{
    /// <summary>
    ///     Reads the kits discovered in <paramref name="gatherDbPath" /> and returns their push
    ///     state; without a master database no kit is known to it.
    /// </summary>
    public static async Task<List<KitPushStatus>> ReadAsync(
        string gatherDbPath,
        GdatDatabase? gdat,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        var pushed = new Dictionary<(int Fc, string Key), KitPushRecord>();
        IReadOnlySet<(int Fc, string Key)> loaded = new HashSet<(int, string)>();
        var fileCode = new Dictionary<int, int>();
        if (gdat is not null)
        {
            var writer = new KitImportWriter(gdat, new SystemClock());
            foreach (var spec in GdatPush.AllVendors())
                fileCode[spec.SourceCode] =
                    await writer.FileSourceCodeAsync(spec.SourceCode, ct).ConfigureAwait(false);
            // When two push records reduce to the same key, the later one in the returned order
            // replaces the earlier.
            foreach (var record in await writer.GetPushStatesAsync(ct).ConfigureAwait(false))
                pushed[(record.MatchSource, KitImportWriter.ComparableKey(record.MatchSource, record.KitKey))] = record;
            loaded = await writer.GetProfileKitKeysAsync(ct).ConfigureAwait(false);
        }

        var discovered = new GdatPush(log).DiscoverKits(gatherDbPath);
        var gather = GdatPush.OpenGather(gatherDbPath);
        try
        {
            var results = new List<KitPushStatus>(discovered.Count);
            foreach (var kit in discovered)
            {
                ct.ThrowIfCancellationRequested();
                var spec = GdatPush.VendorByName(kit.Vendor);
                // Kits from a vendor with no spec are left out, so the result can be shorter than
                // the discovered list.
                if (spec is null) continue;

                // Without a master database no file code is resolved, so the vendor's own source
                // code is used. The key must be built the same way as the push-log keys so the
                // lookups below can match.
                var fc = fileCode.TryGetValue(spec.SourceCode, out var resolved) ? resolved : spec.SourceCode;
                var key = (fc, KitImportWriter.ComparableKey(fc, kit.KitKey));
                // Kits absent from the push log are told apart by whether the master
                // database's kit profiles hold them.
                if (!pushed.TryGetValue(key, out var record))
                {
                    results.Add(new KitPushStatus(
                        kit.Vendor, kit.KitKey, kit.OwnerName,
                        loaded.Contains(key) ? KitPushState.NotPushed : KitPushState.Missing,
                        null));
                    continue;
                }

                var currentPrint = GdatKitPusher.PushFingerprint(spec, gather, kit.KitKey);
                // Ordinal comparison, so any difference, even in letter case, makes the kit Stale.
                var state = string.Equals(record.GatherFingerprint, currentPrint, StringComparison.Ordinal)
                    ? KitPushState.Current
                    : KitPushState.Stale;
                results.Add(new KitPushStatus(kit.Vendor, kit.KitKey, kit.OwnerName, state, record.PushedAt));
            }

            return results;
        }
        finally
        {
            // Runs on cancellation or on a throw from fingerprinting too.
            gather?.Dispose();
        }
    }
}
