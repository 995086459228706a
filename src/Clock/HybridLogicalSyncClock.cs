using System.Security.Cryptography;
using NextUI.Core.Sync;

namespace NextUI.Sync.Clock;

/// <summary>
/// Default monotonic hybrid logical clock for newly-authored local rows and metadata.
///
/// Rules: mint = max(localUtcNow, clock.lastPhysicalUtc, remotePhysicalUtc); when repeated or observing a remote
/// tick with the same physicalTicks the logical counter increments; different nodes diverge by
/// NodeId; when logical >65535 the clock advances 1 tick and resets to 0.
/// </summary>
public class HybridLogicalSyncClock : ISyncClock
{
    private readonly object _gate = new();
    private SyncVersion _lastVersion;

    /// <param name="nodeId">
    /// A non-zero 32-bit identifier for this node. Apps should not derive NodeId from secrets such
    /// as auth tokens, users, accounts, machine names, or file paths. Persist or seed a random,
    /// stable per-installation value when possible instead.
    /// </param>
    /// <param name="seed">Optional durable high-water seed from local sync/versioning state.</param>
    public HybridLogicalSyncClock(uint nodeId, SyncVersion seed = default)
    {
        if (nodeId == 0)
            throw new ArgumentOutOfRangeException(nameof(nodeId), "NodeId must be non-zero.");

        NodeId      = nodeId;
        // The seed keeps its ticks and counter but takes this node's id. A default seed lets the
        // first mint start from the wall clock.
        _lastVersion = seed.IsDefault ? default : new SyncVersion(seed.PhysicalTicksUtc, seed.LogicalCounter, nodeId);
    }

    /// <summary>
    /// Creates a clock with a cryptographically random non-zero NodeId.
    /// </summary>
    public static HybridLogicalSyncClock CreateRandom(SyncVersion seed = default) =>
        new((uint)RandomNumberGenerator.GetInt32(1, int.MaxValue), seed);

    /// <inheritdoc/>
    public uint NodeId { get; }

    /// <inheritdoc/>
    public SyncVersion LastVersion
    {
        get { lock (_gate) return _lastVersion; }
    }

    /// <inheritdoc/>
    public SyncVersion NextLocalVersion(DateTime? utcNow = null)
    {
        // Read, advance and store happen under one lock, so concurrent mints never return the same
        // version.
        lock (_gate)
        {
            _lastVersion = AdvanceCore(_lastVersion, null, NormalizeUtc(utcNow).Ticks, NodeId);
            return _lastVersion;
        }
    }

    /// <inheritdoc/>
    public SyncVersion ObserveRemoteVersion(SyncVersion remoteVersion, DateTime? utcNow = null)
    {
        lock (_gate)
        {
            _lastVersion = AdvanceCore(_lastVersion, remoteVersion, NormalizeUtc(utcNow).Ticks, NodeId);
            return _lastVersion;
        }
    }

    private static SyncVersion AdvanceCore(
        SyncVersion localVersion,
        SyncVersion? remoteVersion,
        long nowTicksUtc,
        uint nodeId)
    {
        var remote          = remoteVersion ?? default;
        var remotePhysical  = remote.PhysicalTicksUtc;

        var mintedPhysical  = Math.Max(nowTicksUtc, Math.Max(localVersion.PhysicalTicksUtc, remotePhysical));

        // When the minted tick equals the stored physical tick, the counter must advance past the
        // stored one to stay monotonic.
        var baseIsLocal = mintedPhysical == localVersion.PhysicalTicksUtc;
        // HasValue stops a missing remote, whose physical tick is zero, from counting as a base.
        var baseIsRemote = remoteVersion.HasValue && mintedPhysical == remotePhysical;

        // A tie takes the larger counter plus one, e.g. local (500,3) and remote (500,7) give
        // (500,8).
        if (baseIsLocal && baseIsRemote)
            return CreateVersionWithLogical(mintedPhysical, Math.Max(localVersion.LogicalCounter, remote.LogicalCounter) + 1, nodeId);

        if (baseIsLocal)
            return CreateVersionWithLogical(mintedPhysical, localVersion.LogicalCounter + 1, nodeId);

        if (baseIsRemote)
            return CreateVersionWithLogical(mintedPhysical, remote.LogicalCounter + 1, nodeId);

        // The wall clock is ahead of both, so the counter restarts at 0.
        return new SyncVersion(mintedPhysical, 0, nodeId);
    }

    private static SyncVersion CreateVersionWithLogical(long physicalTicksUtc, int logicalCounter, uint nodeId)
    {
        // The counter arrives as an int, so 65535+1 is 65536 and does not wrap.
        if (logicalCounter <= ushort.MaxValue)
            return new SyncVersion(physicalTicksUtc, (ushort)logicalCounter, nodeId);

        // Overflow moves one tick forward with counter 0, which still sorts after the previous
        // version. checked throws at long.MaxValue rather than wrapping.
        return new SyncVersion(checked(physicalTicksUtc + 1), 0, nodeId);
    }

    private static DateTime NormalizeUtc(DateTime? utcNow)
    {
        var value = utcNow ?? DateTime.UtcNow;
        // Values that are not UTC are converted; Unspecified is treated as local time.
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }
}
