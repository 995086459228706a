// Stand-in for the NextUI.Core.IO contracts, which the library's caller implements.
namespace NextUI.Core.IO;

public interface IAppDataPath
{
    string AppDataRoot { get; }
    string AppDatabase { get; }
    string SyncLogDatabase { get; }
}

public interface IUserDataPath
{
    string AppDataRoot { get; }
    string GetUserDatabase(string userId);
}

public interface IUserPathFactory
{
    /// <summary>The user's syncable database file; its folder holds the user's other files.</summary>
    string ForUser(string userId);
}
