// Stand-in for the NextUI.Core.Sync versioning contracts: only the members NextUI.Sync calls.
using System.Text.Json.Serialization;

namespace NextUI.Core.Sync;

/// <summary>
/// A hybrid logical clock version, ordered by physical ticks, then logical counter, then node id.
/// </summary>
public readonly record struct SyncVersion(
    [property: JsonPropertyName("physicalTicksUtc")] long PhysicalTicksUtc,
    [property: JsonPropertyName("logicalCounter")] ushort LogicalCounter,
    [property: JsonPropertyName("nodeId")] uint NodeId) : IComparable<SyncVersion>
{
    [JsonIgnore]
    public bool IsDefault => this == default;

    [JsonIgnore]
    public DateTime PhysicalTimeUtc => new(PhysicalTicksUtc, DateTimeKind.Utc);

    public int CompareTo(SyncVersion other)
    {
        var byTicks = PhysicalTicksUtc.CompareTo(other.PhysicalTicksUtc);
        if (byTicks != 0)
            return byTicks;

        var byCounter = LogicalCounter.CompareTo(other.LogicalCounter);
        return byCounter != 0 ? byCounter : NodeId.CompareTo(other.NodeId);
    }

    public static bool operator >=(SyncVersion left, SyncVersion right) => left.CompareTo(right) >= 0;

    public static bool operator <=(SyncVersion left, SyncVersion right) => left.CompareTo(right) <= 0;
}

/// <summary>Mints versions for local writes and keeps ahead of the versions it observes.</summary>
public interface ISyncClock
{
    uint NodeId { get; }
    SyncVersion LastVersion { get; }
    SyncVersion NextLocalVersion(DateTime? utcNow = null);
    SyncVersion ObserveRemoteVersion(SyncVersion remoteVersion, DateTime? utcNow = null);
}
