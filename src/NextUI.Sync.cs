/*
 * Defines the registration records that sync services collect from dependency injection.
 */
namespace NextUI.Sync
{
    public record SyncableEntityRegistration(System.Type EntityType, string? Namespace = null);

    public sealed record SyncRealtimeHintRegistration(string TableName, string? Namespace = null);
}
