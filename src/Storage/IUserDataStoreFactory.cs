namespace NextUI.Sync.Storage;

/// <summary>Creates the <see cref="SqliteDataStore"/> that holds a given user's data.</summary>
public interface IUserDataStoreFactory
{
    /// <summary>
    /// The userId selects whose data the returned store holds.
    /// </summary>
    SqliteDataStore Create(string userId);
}
