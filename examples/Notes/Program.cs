/*
 * Two devices of the same user keep notes in separate folders and sync them through one data
 * server. Each device is its own service provider with its own database folder, and notes pass
 * between devices only through the server. A saves two notes and pushes them. B pulls them,
 * deletes one, edits the other and pushes. A then pulls and lists what remains. A third device,
 * whose server profile has no data server, then tries to sync, and the result its engine reports
 * is printed.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.IO;
using NextUI.Core.Sync;
using NextUI.Identity.ServerProfile;
using NextUI.Sync;
using NextUI.Sync.Storage;

// Two devices of one user keep notes in folders of their own and sync them through the data
// server whose URL comes first on the command line.
var serverUrl = args.FirstOrDefault() ?? "http://127.0.0.1:5080";
// A new GUID folder on every run means the devices never reuse databases left by an earlier run.
var root = Path.Combine(Path.GetTempPath(), "nextui-notes-example", Guid.NewGuid().ToString("N"));

// await using disposes each provider, and the singletons it built, when the top-level code ends.
await using var deviceA = BuildDevice(Path.Combine(root, "device-a"), serverUrl);
await using var deviceB = BuildDevice(Path.Combine(root, "device-b"), serverUrl);
var notesA = await GetNotesAsync(deviceA);
var notesB = await GetNotesAsync(deviceB);

await notesA.SaveAsync(new Note { Title = "Groceries", Body = "milk, eggs" });
await notesA.SaveAsync(new Note { Title = "Ideas", Body = "offline-first notes" });
await SyncAsync("A", deviceA);

await SyncAsync("B", deviceB);
var onB = await ListAsync("B", notesB);

// onB comes from ListAsync, so it already has deleted notes removed. Single throws if no listed
// note, or more than one, has the title.
await notesB.DeleteAsync(onB.Single(note => note.Title == "Ideas").Id);
var groceries = onB.Single(note => note.Title == "Groceries");
// The instance returned by the listing is changed and saved back under its existing Id, so the
// save is an update.
groceries.Body = "milk, eggs, bread";
await notesB.SaveAsync(groceries);
await SyncAsync("B", deviceB);

// A syncs only after B has pushed, so this pull brings B's deletion and edit back to A.
await SyncAsync("A", deviceA);
await ListAsync("A", notesA);

// A device whose server profile names no data server.
await using var unconfigured = BuildDevice(Path.Combine(root, "device-c"), serverUrl: null);
await SyncAsync("C (no data server)", unconfigured);

static ServiceProvider BuildDevice(string folder, string? serverUrl)
{
    // Every device builds its own SignedInUser, but with the same id, so all devices read and
    // write one user's rows on the server.
    var user = new SignedInUser("alice");
    var services = new ServiceCollection();
    services.AddSingleton<ICurrentUserProvider>(user);
    services.AddSingleton<IServerProfileService>(new FixedServerProfile(serverUrl));
    // A factory is used so that the SyncableEntityRegistration list and the ISyncClock are
    // resolved when the accessor is first requested. That happens after AddNextUISync and
    // AddSyncableEntity<Note> below have registered them.
    services.AddSingleton<ISyncableDbContextAccessor>(sp => new CurrentUserSyncableDbContextAccessor(
        user,
        new UserFolders(folder),
        sp.GetServices<SyncableEntityRegistration>(),
        syncClock: sp.GetRequiredService<ISyncClock>()));
    services.AddNextUISync();
    services.AddSyncableEntity<Note>();
    return services.BuildServiceProvider();
}

static async Task<SyncableStore<Note>> GetNotesAsync(IServiceProvider device)
{
    // The ! asserts that the accessor has a current context for the signed-in user.
    var context = await device.GetRequiredService<ISyncableDbContextAccessor>().GetCurrentAsync();
    return context!.GetStore<Note>();
}

static async Task SyncAsync(string device, IServiceProvider services)
{
    var result = await services.GetRequiredService<ISyncEngine>().SyncAsync();
    Console.WriteLine($"{device} sync: success={result.Success} pushed={result.PushedCount} " +
                      $"pulled={result.PulledCount} error={result.ErrorMessage ?? "none"}");
}

static async Task<IReadOnlyList<Note>> ListAsync(string device, SyncableStore<Note> notes)
{
    // Rows marked IsDeleted are dropped here, so a note deleted on another device disappears from
    // the listing once it is pulled. Notes are sorted by Title.
    var listed = (await notes.QueryAsync()).Where(note => !note.IsDeleted).OrderBy(note => note.Title).ToList();
    Console.WriteLine($"{device} lists {listed.Count} note(s):");
    foreach (var note in listed)
        Console.WriteLine($"  {note.Title}: {note.Body}");
    return listed;
}

[Syncable("notes")]
public sealed class Note : SyncableEntity
{
    /// <summary>
    /// The empty-string defaults keep Title and Body non-null on a new note.
    /// </summary>
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>The host's signed-in user, online and with a server configured.</summary>
public sealed record SignedInUser(string UserId) : ICurrentUserProvider
{
    /// <summary>
    /// Explicit implementation exposes the record's non-null UserId as the interface's nullable
    /// property.
    /// </summary>
    string? ICurrentUserProvider.UserId => UserId;
    public bool IsGuest => false;
    public bool IsAuthenticated => true;
    /// <summary>
    /// These flags are fixed for every device, so device C lacks a data server only because of its
    /// FixedServerProfile.
    /// </summary>
    public bool HasServerConfigured => true;
    public bool IsLocalMode => false;
    public bool IsNetworkAvailable => true;
}

/// <summary>Each user's database in a folder of their own under the device's folder.</summary>
public sealed record UserFolders(string DeviceFolder) : IUserPathFactory
{
    /// <summary>
    /// For example, DeviceFolder "/tmp/x/device-a" and user "alice" give
    /// "/tmp/x/device-a/alice/user.db".
    /// </summary>
    public string ForUser(string userId) => Path.Combine(DeviceFolder, userId, "user.db");
}

public sealed record FixedServerProfile(string? DataServerUrl) : IServerProfileService
{
    /// <summary>
    /// A null URL yields a null active profile, which is how device C ends up with no data server.
    /// </summary>
    public Task<ServerProfileInfo?> GetActiveProfileAsync() =>
        Task.FromResult(DataServerUrl is null ? null : new ServerProfileInfo(new ServerEndpoint(DataServerUrl)));
}
